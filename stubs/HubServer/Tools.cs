// Stands in for the publishers of the hub's tools: each tool's signed release manifest and the file it
// names (a portable tool's zip, a single-file tool, an installer), built in memory at start from
// content/tools/ and signed with the tool key beside this file (dev-tool-signing-key.pem), whose public
// key the catalog lists in each tool's publicKeys. Which release is published and which key signs a
// tool live in memory and change only through requests.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace HubServer;

public sealed class HubTools {
    sealed class Tool {
        public required List<(string Version, JsonObject Manifest)> Releases; // oldest first
        public required string Published;
        public ECDsa? ForeignKey; // set when the tool's manifests are signed with a key the catalog does not list
    }

    readonly ECDsa key = ECDsa.Create();
    readonly Dictionary<string, Tool> tools = [];
    readonly Dictionary<string, byte[]> files = []; // "tools/<id>/<file>"
    readonly ConcurrentDictionary<string, byte[]> signed = new();

    public HubTools(string root, JsonArray catalogTools) {
        key.ImportFromPem(File.ReadAllText(Path.Combine(root, "dev-tool-signing-key.pem")));
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        foreach (var entry in catalogTools) entry!["publicKeys"] = new JsonArray(publicKey);
        foreach (var dir in Directory.GetDirectories(Path.Combine(root, "content", "tools"))) {
            var id = Path.GetFileName(dir);
            var releases = Directory.GetDirectories(Path.Combine(dir, "releases"))
                .Select(release => Manifest(id, dir, JsonNode.Parse(File.ReadAllBytes(Path.Combine(release, "release.json")))!.AsObject()))
                .OrderBy(r => Version.Parse(r.Version)).ToList();
            tools[id] = new Tool { Releases = releases, Published = releases[^1].Version };
        }
    }

    /// <summary>
    /// A tool's release.json is its manifest, except that each file names what it is built from: "folder"
    /// (zipped, a portable tool) or "source" (served as it is: a single file or an installer). That
    /// becomes "file", "sha256" and "bytes".
    /// </summary>
    (string Version, JsonObject Manifest) Manifest(string id, string dir, JsonObject manifest) {
        var version = (string)manifest["version"]!;
        foreach (var (_, node) in manifest["files"]!.AsObject()) {
            var file = node!.AsObject();
            string name; byte[] bytes;
            if (file["folder"] is { } folder) {
                name = version + "/" + Path.GetFileName((string)folder!) + ".zip";
                bytes = HubContent.Zip(Path.Combine(dir, (string)folder!));
                file.Remove("folder");
            } else {
                var source = (string)file["source"]!;
                name = version + "/" + Path.GetFileName(source);
                bytes = File.ReadAllBytes(Path.Combine(dir, source));
                file.Remove("source");
            }
            files["tools/" + id + "/" + name] = bytes;
            HubContent.Describe(file, name, bytes);
        }
        return (version, manifest);
    }

    /// <summary>The tool's published release, signed with its key (or the foreign one after Rekey).</summary>
    public byte[]? Manifest(string id) {
        if (!tools.TryGetValue(id, out var tool)) return null;
        var (version, manifest) = tool.Releases.First(r => r.Version == tool.Published);
        var signer = tool.ForeignKey ?? key;
        return signed.GetOrAdd($"{id} {version} {signer.GetHashCode()}", _ =>
            HubContent.Sign(signer, Encoding.UTF8.GetBytes(manifest.ToJsonString())));
    }

    public bool Publish(string id, string version) {
        if (!tools.TryGetValue(id, out var tool) || tool.Releases.All(r => r.Version != version)) return false;
        tool.Published = version;
        return true;
    }

    /// <summary>From now on the tool's manifests are signed with a fresh key the catalog does not list.</summary>
    public bool Rekey(string id) {
        if (!tools.TryGetValue(id, out var tool)) return false;
        tool.ForeignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return true;
    }

    public byte[]? Download(string path) => files.GetValueOrDefault(path);
}

public static class ToolEndpoints {
    /// <summary>The tools' manifests and files, and publishing: serve another release, sign with another key.</summary>
    public static void MapTools(this WebApplication app, HubContent hub) {
        var tools = new HubTools(app.Environment.ContentRootPath, hub.CatalogTools);
        app.MapGet("/tools/{id}/manifest.json", (string id) =>
            tools.Manifest(id) is { } data ? Results.Bytes(data, "application/json") : Results.NotFound());
        app.MapGet("/tools/{id}/{version}/{file}", (string id, string version, string file) =>
            tools.Download("tools/" + id + "/" + version + "/" + file) is { } data ? Results.Bytes(data, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
        app.MapPost("/dev/tools/{id}/publish/{version}", (string id, string version) =>
            tools.Publish(id, version) ? Results.Json(new { id, version }) : Results.NotFound());
        app.MapPost("/dev/tools/{id}/rekey", (string id) => tools.Rekey(id) ? Results.Json(new { id }) : Results.NotFound());
    }
}
