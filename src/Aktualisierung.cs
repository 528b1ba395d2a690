/*
 * Checks a fixed HTTPS update server for a newer version and, if one is offered, downloads and
 * launches its installer. Pruefen fetches a JSON answer and verifies an RSA signature over the
 * embedded payload string with the built-in public key. Only after that does it store version,
 * checksum, address and file name in the static fields. Installieren reads those fields, running
 * Pruefen first if they are empty, downloads within a size limit while hashing, compares the
 * result against the signed SHA-256 and starts the file from a temp folder. Both return anonymous
 * objects whose ereignis field names the outcome.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalvoVex;

/// <summary>
/// Selbstaktualisierung des Programms über den Update-Server:
///  • der Rechner fragt den Server, ob es eine neuere Version gibt, und erhält eine
///    Angabe mit Version, Prüfsumme und Adresse;
///  • die Angabe wird mit einem privaten Signierschlüssel unterschrieben, der nur auf dem
///    Server liegt – der mitgelieferte Schlüssel prüft die Unterschrift, die Angabe stammt
///    also vom Anbieter;
///  • die geladene Datei prüft der Rechner zusätzlich anhand der Prüfsumme aus der Angabe.
/// </summary>
internal static class Aktualisierung
{
    /// <summary>
    /// Sent as the produkt query value, and must match the signed payload's produkt field, ignoring
    /// case.
    /// </summary>
    public const string Kennung = "calvovex";

    private const string Server = "updates.example";

    // Öffentliche Hälfte des Signierschlüssels (Länge 2048) – darf im Programm liegen.
    private const string SchluesselBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbOGahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWBlmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsTdQIDAQAB";

    /// <summary>
    /// Upper bound of 2 GiB (2,147,483,648 bytes), checked against the announced length and again
    /// against the bytes actually read.
    /// </summary>
    private const long MaxBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Automatic redirects are off so that Installieren follows them itself and checks every hop
    /// with EigeneAdresse; this one client instance serves all requests.
    /// </summary>
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>Von der letzten Prüfung gemeldete geprüfte Angaben.</summary>
    public static string? Version;
    /// <summary>
    /// Url, Sha and Datei are assigned together with Version only after every check in Pruefen
    /// passes; a null Version means no verified update is pending.
    /// </summary>
    public static string? Url;
    public static string? Sha;
    public static string? Datei;
    /// <summary>
    /// Set on every check from the server answer, even when that check later fails.
    /// </summary>
    public static string Hinweise = "";

    /// <summary>
    /// Fixed subfolder of the user temp path; the download lands here and Aufraeumen deletes the
    /// whole folder.
    /// </summary>
    private static string TempOrdner =>
        Path.Combine(Path.GetTempPath(), "calvovex-update");

    /// <summary>Stimmt die erste Versionszahl überein, vergleichen die nächsten von links.</summary>
    public static bool Neuer(string a, string b)
    {
        string[] ta = a.Split('.');
        string[] tb = b.Split('.');
        // Parts are compared numerically after dropping non-digits, and a missing or empty part
        // counts as 0: Neuer("1.10","1.9") is true because 10 > 9, Neuer("2.0","2") is false, and
        // "1.2b" reads as 1.2.
        for (int i = 0; i < Math.Max(ta.Length, tb.Length); i++)
        {
            int.TryParse(i < ta.Length ? new string(ta[i].Where(char.IsDigit).ToArray()) : "0",
                out int x);
            int.TryParse(i < tb.Length ? new string(tb[i].Where(char.IsDigit).ToArray()) : "0",
                out int y);
            if (x != y) return x > y;
        }
        // All parts equal means not newer, so the running version never counts as an update to
        // itself.
        return false;
    }

    /// <summary>Nur der Update-Server per https, sonst wird die Adresse nicht verwendet.</summary>
    private static bool EigeneAdresse(Uri? u) => u != null
        && u.Scheme == Uri.UriSchemeHttps
        && (u.Host.Equals(Server, StringComparison.OrdinalIgnoreCase)
            || u.Host.Equals("www." + Server, StringComparison.OrdinalIgnoreCase));

    /// <summary>Die Unterschrift muss mit dem Signierschlüssel zur Nutzlast passen.</summary>
    private static bool SignaturGueltig(string nutzlast, string sig)
    {
        try
        {
            using var rsa = RSA.Create();
            // SubjectPublicKeyInfo: the algorithm, then the key (modulus and exponent) as a bit string.
            var spki = new AsnReader(Convert.FromBase64String(SchluesselBase64), AsnEncodingRules.DER).ReadSequence();
            spki.ReadSequence();
            var schluessel = new AsnReader(spki.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
            // DER integers carry a leading zero byte when the top bit is set, so zero bytes are
            // stripped from the modulus before import.
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = schluessel.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray(),
                Exponent = schluessel.ReadIntegerBytes().ToArray(),
            });
            // The signature covers the UTF-8 bytes of the payload string exactly as received,
            // hashed with SHA-256 and padded with PKCS#1 v1.5; any parse or format exception
            // yields false.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast), Convert.FromBase64String(sig),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>
    /// Common error shape: ereignis "fehler", the message, and the running version.
    /// </summary>
    private static object Fehler(string text) => new { ereignis = "fehler", text, version = Programm.Version };

    /// <summary>Fragt den Update-Server; bei einer neueren Version werden die Angaben gemerkt.</summary>
    public static async Task<object> Pruefen()
    {
        // Cleared first so that a failed or negative check leaves no earlier result for
        // Installieren to act on.
        Version = null;
        string text;
        try
        {
            using var res = await http.GetAsync(
                "https://" + Server + "/wp-json/lanvedor/v1/version?produkt=" + Uri.EscapeDataString(Kennung));
            text = await res.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            return Fehler(Programm.T("Der Update-Server ist nicht erreichbar (", "The update server cannot be reached (") + ex.Message + ").");
        }
        JsonNode? doc;
        // A body that is not JSON, such as an HTML error page, ends the check here.
        try { doc = JsonNode.Parse(text); }
        catch { return Fehler(Programm.T("Unerwartete Antwort vom Update-Server.", "Unexpected answer from the update server.")); }

        string rohNutz = doc?["versionNutzlast"]?.ToString() ?? "",
               sig = doc?["versionSignatur"]?.ToString() ?? "";
        var hinweis = doc?["versionHinweis"];
        // Notes may be a per-language object, falling back to its "de" entry, or a single value
        // used as is.
        Hinweise = (hinweis is JsonObject o
            ? o[Programm.Deutsch ? "de" : "en"] ?? o["de"]
            : hinweis)?.ToString() ?? "";

        // Without payload or signature only the unsigned version field is consulted, and only to
        // report being current: "1.0" while "1.2" runs yields "aktuell", while a higher or missing
        // value yields the no-update error.
        if (rohNutz == "" || sig == "")
        {
            // Ohne geprüfte Angabe zählt nur die Versionszahl zur Meldung (kein Abwärtsfall).
            string bloss = doc?["version"]?.ToString() ?? "";
            if (bloss != "" && !Neuer(bloss, Programm.Version))
                return new { ereignis = "aktuell", version = Programm.Version };
            return Fehler(Programm.T("Auf dem Server liegt noch kein Update für CalvoVex.", "There is no update for CalvoVex on the server yet."));
        }

        if (!SignaturGueltig(rohNutz, sig))
            return Fehler(Programm.T("Die Angabe des Servers trägt keine gültige Unterschrift.", "The server info has no valid signature."));

        // Fields are read from the verified string itself, so nothing outside the signature
        // influences version, checksum or address.
        var nutz = JsonNode.Parse(rohNutz);
        // The payload must declare itself a version record for this product, so a signature made
        // for another product or record type is rejected.
        if (nutz?["art"]?.ToString() != "version"
            || !string.Equals(nutz?["produkt"]?.ToString(), Kennung, StringComparison.OrdinalIgnoreCase))
            return Fehler(Programm.T("Die unterschriebene Angabe gehört nicht zu diesem Programm.", "The signed info belongs to another program."));

        string rVer = nutz?["version"]?.ToString() ?? "";
        if (!Neuer(rVer, Programm.Version))
            return new { ereignis = "aktuell", version = Programm.Version };

        // Lowercased to match the lowercase hex computed in Installieren; 64 hex digits are the 32
        // bytes of a SHA-256 value.
        string sha = (nutz?["sha256"]?.ToString() ?? "").ToLowerInvariant();
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            return Fehler(Programm.T("In der Angabe fehlt eine brauchbare Prüfsumme.", "The info has no usable checksum."));
        // The download address must be absolute HTTPS on the server host or its www variant.
        if (!Uri.TryCreate(nutz?["downloadUrl"]?.ToString(), UriKind.Absolute, out var dl) || !EigeneAdresse(dl))
            return Fehler(Programm.T("Die Adresse der neuen Version zeigt nicht auf updates.example.", "The new version address does not point to updates.example."));

        Version = rVer; Sha = sha; Url = dl.ToString();
        // GetFileName drops any directory part so the file stays inside TempOrdner; without a
        // name, the last segment of the URL path is used.
        Datei = Path.GetFileName(nutz?["datei"]?.ToString() ?? "");
        if (string.IsNullOrEmpty(Datei)) Datei = Path.GetFileName(dl.LocalPath);
        // Names not ending in .exe, or containing anything besides letters, digits, '-', '_' and
        // '.', are replaced; "setup v2.exe" becomes CalvoVex-Setup.exe because of the space.
        if (!Datei.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Datei.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.'))
            Datei = "CalvoVex-Setup.exe";
        return new { ereignis = "neu", version = rVer, von = Programm.Version, text = Hinweise };
    }

    /// <summary>Lädt die geprüfte Datei, prüft sie und startet den Windows-Installer.</summary>
    public static async Task<object> Installieren(Action<int> fortschritt)
    {
        // Without stored data a fresh check runs; if it still finds nothing, its own result (error
        // or up to date) is returned.
        if (Version == null) { var r = await Pruefen(); if (Version == null) return r; }

        // Datei is non-null here because it is assigned whenever Version is.
        string pfad = Path.Combine(TempOrdner, Datei!);
        try
        {
            // Removes leftovers of earlier runs before the folder is recreated.
            Aufraeumen();
            Directory.CreateDirectory(TempOrdner);

            // Weder Größe noch Herkunft aus der Angabe entscheiden allein: Quelle und
            // Zielgröße werden geprüft, und am Ende zählt die signierte Prüfsumme.
            var adresse = new Uri(Url!);
            HttpResponseMessage? res = null;
            // The start address and every redirect target are checked before the request; at most
            // three redirects are followed, so a fourth 3xx response falls through to the status
            // error.
            for (int umleitungen = 0; ; umleitungen++)
            {
                if (!EigeneAdresse(adresse))
                    return Fehler(Programm.T("Die Umleitung führt von updates.example weg.", "The redirect leads away from updates.example."));
                res = await http.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead);
                int code = (int)res.StatusCode;
                if (code is >= 300 and < 400 && umleitungen < 3 && res.Headers.Location != null)
                {
                    // Relative Location headers are resolved against the current address.
                    adresse = new Uri(adresse, res.Headers.Location);
                    res.Dispose();
                    continue;
                }
                if (code != 200)
                {
                    res.Dispose();
                    return Fehler(Programm.T("Server antwortet mit ", "Server answers with ") + code + ".");
                }
                break;
            }
            // From here the using declaration owns the final response and disposes it on every
            // exit path.
            using var antwort = res;
            // A missing Content-Length gives -1, which passes this check; the limit is then
            // enforced while reading.
            long groesse = antwort.Content.Headers.ContentLength ?? -1;
            if (groesse > MaxBytes)
                return Fehler(Programm.T("Die angebotene Datei ist unplausibel groß.", "The offered file is implausibly large."));

            using var sha = SHA256.Create();
            using (var rd = await antwort.Content.ReadAsStreamAsync())
            using (var fs = File.Create(pfad))
            {
                var buf = new byte[256 * 1024];
                long gesamt = 0; int anteil = -1; int z;
                while ((z = await rd.ReadAsync(buf)) > 0)
                {
                    gesamt += z;
                    if (gesamt > MaxBytes) throw new IOException("zu groß");
                    // Hashing each chunk as it is written spares a second read for the first
                    // comparison.
                    sha.TransformBlock(buf, 0, z, null, 0);
                    await fs.WriteAsync(buf.AsMemory(0, z));
                    // Progress is reported only when it changes onto a multiple of 5: a 1 MiB file
                    // read in full 256 KiB chunks reports 25, 50, 75 and 100, while an unknown
                    // length gives -1, never reported since -1 % 5 is -1.
                    int prozent = groesse > 0 ? (int)(gesamt * 100 / groesse) : -1;
                    if (prozent != anteil && prozent % 5 == 0) { anteil = prozent; fortschritt(prozent); }
                }
                // Finishing with an empty block completes the hash so that Hash can be read.
                sha.TransformFinalBlock([], 0, 0);
            }
            if (Convert.ToHexString(sha.Hash!).ToLowerInvariant() != Sha)
            {
                Aufraeumen();
                return Fehler(Programm.T("Die geladene Datei stimmt nicht mit der beglaubigten Prüfsumme überein und wurde gelöscht.", "The downloaded file does not match the signed checksum and was deleted."));
            }

            // Vor dem Start wird die gespeicherte Datei noch einmal geprüft.
            string sha2;
            // The saved file is hashed afresh from disk, catching any change between writing and
            // launching.
            using (var ls = File.OpenRead(pfad))
                sha2 = Convert.ToHexString(await SHA256.HashDataAsync(ls)).ToLowerInvariant();
            if (sha2 != Sha)
            {
                Aufraeumen();
                return Fehler(Programm.T("Die Datei hat sich seit der Prüfung verändert und wurde gelöscht.", "The file changed since the check and was deleted."));
            }

            // Der Installer startet nach kurzer Wartezeit losgelöst vom Programm.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & start \"\" \"" + pfad + "\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = TempOrdner });
            return new { ereignis = "installieren", version = Version, von = Programm.Version };
        }
        catch (Exception ex) { Aufraeumen(); return Fehler(ex.Message); }
    }

    /// <summary>Räumt wieder auf.</summary>
    public static void Aufraeumen()
    {
        // Recursive delete of the whole folder; errors such as a file still in use are ignored.
        try { if (Directory.Exists(TempOrdner)) Directory.Delete(TempOrdner, true); }
        catch { }
    }
}
