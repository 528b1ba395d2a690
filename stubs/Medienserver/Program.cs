// Stand-in for a LANVEDOR Media server, which can't be had on these machines.
// GET /api/status answers {name, version}, both given at its start (--name, --version);
// GET / answers a small page titled with the name. Listens where --urls says.
using System.Net;

var app = WebApplication.Create(args);
var name = app.Configuration["name"] ?? "LANVEDOR Media";
var version = app.Configuration["version"] ?? "1.0.0";
app.MapGet("/api/status", () => new { name, version });
app.MapGet("/", () => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(name)}</title></head>" +
    $"<body><h1>{WebUtility.HtmlEncode(name)}</h1><p>LANVEDOR Media {WebUtility.HtmlEncode(version)}</p></body></html>",
    "text/html; charset=utf-8"));
app.Run();
