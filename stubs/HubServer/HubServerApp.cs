// Stands in for the launcher's online services (the hub): serves what HubContent publishes over HTTP.
// Run: dotnet run --project stubs/HubServer -- --urls http://127.0.0.1:5080 (stubs/HubServer/hub.dev.json
// points the launcher here); tests start it in-process with Start("http://127.0.0.1:0", <this folder>).
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.Net.Http.Headers;

namespace HubServer;

public static class HubServerApp {
    public static void Main(string[] args) => Build(args, Directory.GetCurrentDirectory()).Run();

    /// <summary>
    /// Starts the server on url (port 0 picks a free one; app.Urls then holds the bound address) with
    /// contentRoot the folder holding content/ and dev-signing-key.pem. Its HubContent, the publishing
    /// state, is app.Services.GetRequiredService&lt;HubContent&gt;().
    /// </summary>
    public static WebApplication Start(string url, string contentRoot) {
        var app = Build(["--urls", url, "--Logging:LogLevel:Default=Warning"], contentRoot);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static WebApplication Build(string[] args, string contentRoot) {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions {
            Args = args, ContentRootPath = contentRoot, ApplicationName = typeof(HubServerApp).Assembly.GetName().Name,
        });
        builder.Services.AddSingleton(new HubContent(contentRoot));
        var app = builder.Build();
        var hub = app.Services.GetRequiredService<HubContent>();
        // The base URL a request came in on, which every URL in the answer is built on.
        static string Base(HttpRequest request) => request.Scheme + "://" + request.Host;

        app.MapGet("/catalog.json", (HttpRequest r) => Json(hub.Catalog(Base(r))));
        app.MapGet("/games/{id}/manifest.json", (string id, HttpRequest r) => Json(hub.Manifest(id, Base(r))));
        app.MapGet("/games/{id}/news.json", (string id, HttpRequest r) => Json(hub.News(id, Base(r))));
        app.MapGet("/games/{id}/realms.json", (string id, HttpRequest r) => Json(hub.Realms(id, Base(r))));
        app.MapGet("/games/{id}/realm-status.json", (string id) => Json(hub.RealmStatus(id)));
        app.MapGet("/games/{id}/{**path}", (string id, string path) =>
            Send(hub.Archive("games/" + id + "/" + path), "application/zip", ranges: true));
        app.MapGet("/images/{name}", (string name) => Send(hub.Image(name), "image/png"));
        app.MapAccounts();
        app.MapBetas(hub);
        app.MapSocial(hub);
        app.MapTools(hub);
        app.MapLauncherUpdates(hub);
        app.MapReports();

        // Publishing, as the services' operators would: re-sign the catalog with another serial (the next
        // one by default), serve another release of a game, set a realm's state.
        app.MapPost("/dev/catalog", (long? serial) => Results.Json(new { serial = hub.CatalogSerial = serial ?? hub.CatalogSerial + 1 }));
        app.MapPost("/dev/games/{id}/publish/{version}", (string id, string version) =>
            hub.Publish(id, version) ? Results.Json(new { id, version }) : Results.NotFound());
        app.MapPut("/dev/games/{id}/realms/{realm}", (string id, string realm, string state) =>
            hub.SetRealmState(id, realm, state) ? Results.Json(new { realm, state }) : Results.NotFound());
        return app;
    }

    static IResult Json(byte[]? data) => Send(data, "application/json");

    /// <summary>Sends bytes with an ETag of their hash, so a cache's revalidation gets 304 when nothing changed.</summary>
    static IResult Send(byte[]? data, string type, bool ranges = false) => data is null ? Results.NotFound()
        : Results.Bytes(data, type, enableRangeProcessing: ranges,
            entityTag: new EntityTagHeaderValue("\"" + Convert.ToHexStringLower(SHA256.HashData(data))[..32] + "\""));
}
