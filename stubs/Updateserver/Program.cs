// Stand-in for the update server (updates.example), which can't be had on these machines. It signs
// nothing and holds no key. GET /wp-json/lanvedor/v1/version?produkt=P answers the file P.json from
// the folder given with --ordner (404 when there is none); any other GET path answers a file from
// that folder. HTTPS with the certificate given at its start, e.g.
// --Kestrel:Certificates:Default:Path=cert.pem --Kestrel:Certificates:Default:KeyPath=key.pem.
var app = WebApplication.Create(args);
var ordner = Path.GetFullPath(app.Configuration["ordner"] ?? ".") + Path.DirectorySeparatorChar;
app.MapGet("/wp-json/lanvedor/v1/version", (string produkt) => Datei(produkt + ".json"));
app.MapGet("/{**pfad}", (string pfad) => Datei(pfad));
app.Run();

IResult Datei(string name)
{
    var pfad = Path.GetFullPath(Path.Combine(ordner, name));
    return pfad.StartsWith(ordner) && File.Exists(pfad)
        ? Results.File(pfad, name.EndsWith(".json") ? "application/json" : "application/octet-stream")
        : Results.NotFound();
}
