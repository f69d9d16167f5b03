// Stands in for the launcher's update service: per channel (content/launcher/<channel>/release.json) a
// signed launcher manifest whose files name one zip of the build folder (content/launcher/build, or the
// folder given as --launcherBuild <folder>), with size and SHA-256 computed at start.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace HubServer;

public static class LauncherUpdates {
    public static void MapLauncherUpdates(this WebApplication app, HubContent hub) {
        var root = Path.Combine(app.Environment.ContentRootPath, "content", "launcher");
        var manifests = new Dictionary<string, byte[]>();
        var archives = new Dictionary<string, byte[]>();
        foreach (var dir in Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "release.json")))) {
            var manifest = JsonNode.Parse(File.ReadAllBytes(Path.Combine(dir, "release.json")))!.AsObject();
            var channel = Path.GetFileName(dir);
            var name = "evnomex-" + (string)manifest["version"]! + ".zip";
            foreach (var (_, node) in manifest["files"]!.AsObject()) {
                var file = node!.AsObject();
                var folder = app.Configuration["launcherBuild"] ?? Path.Combine(root, (string)file["folder"]!);
                file.Remove("folder");
                if (!archives.TryGetValue(channel + "/" + name, out var zip)) archives[channel + "/" + name] = zip = HubContent.Zip(folder);
                HubContent.Describe(file, name, zip);
            }
            manifests[channel] = hub.Sign(manifest, "");
        }
        app.MapGet("/launcher/{channel}/manifest.json", (string channel) =>
            manifests.TryGetValue(channel, out var data) ? Results.Bytes(data, "application/json") : Results.NotFound());
        app.MapGet("/launcher/{channel}/{file}", (string channel, string file) =>
            archives.TryGetValue(channel + "/" + file, out var data) ? Results.Bytes(data, "application/zip", enableRangeProcessing: true) : Results.NotFound());
    }
}
