// Stands in for the crash and bug report services: they take what the launcher posts, check it and keep
// it in memory (a report id seen before is not stored again); /dev/reports lists what arrived and
// /dev/bug-reports/{id}/screenshot returns a bug report's picture.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace HubServer;

public static class Reports {
    sealed record BugReport(string Id, string Title, string Description, string Comment, string? Game, string? Version, byte[] Screenshot, DateTimeOffset Received);

    static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static void MapReports(this WebApplication app) {
        var crashes = new ConcurrentDictionary<string, JsonObject>();
        var bugs = new ConcurrentDictionary<string, BugReport>();

        app.MapPost("/crash-reports", async (HttpRequest request) => {
            if (JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) is not JsonObject report
                || (string?)report["id"] is not { Length: > 0 } id || (string?)report["details"] is null)
                return Results.BadRequest(new { error = "a crash report needs an id and details" });
            return crashes.TryAdd(id, report) ? Results.Created("/crash-reports/" + id, new { id }) : Results.Ok(new { id, duplicate = true });
        });

        app.MapPost("/bug-reports", async (HttpRequest request) => {
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "multipart form expected" });
            var form = await request.ReadFormAsync();
            var screenshot = form.Files["screenshot"];
            string Field(string name) => form[name].ToString().Trim();
            if (!Guid.TryParse(Field("reportId"), out _) || Field("title").Length is 0 or > 120 || Field("description").Length is 0 or > 4000
                || screenshot is null)
                return Results.BadRequest(new { error = "a bug report needs a report id, a title, a description and a screenshot" });
            using var buffer = new MemoryStream();
            await screenshot.CopyToAsync(buffer);
            if (!buffer.ToArray().AsSpan().StartsWith(PngSignature)) return Results.BadRequest(new { error = "the screenshot is not a PNG" });
            var report = new BugReport(Field("reportId"), Field("title"), Field("description"), form["comment"].ToString(),
                form["game"].FirstOrDefault(), form["version"].FirstOrDefault(), buffer.ToArray(), DateTimeOffset.UtcNow);
            return bugs.TryAdd(report.Id, report) ? Results.Created("/bug-reports/" + report.Id, new { id = report.Id })
                : Results.Ok(new { id = report.Id, duplicate = true });
        });

        app.MapGet("/dev/reports", () => Results.Json(new {
            crashes = crashes.Values.Select(c => new { id = (string?)c["id"], version = (string?)c["version"], type = (string?)c["type"], message = (string?)c["message"] }),
            bugs = bugs.Values.OrderBy(b => b.Received).Select(b => new { b.Id, b.Title, b.Description, b.Comment, b.Game, b.Version, screenshotBytes = b.Screenshot.Length, b.Received }),
        }));
        app.MapGet("/dev/bug-reports/{id}/screenshot", (string id) =>
            bugs.TryGetValue(id, out var report) ? Results.Bytes(report.Screenshot, "image/png") : Results.NotFound());
    }
}
