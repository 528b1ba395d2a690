/*
 * Shows a WebView2 window that first loads an app shell from embedded resources under a virtual
 * host and then loads the pages of the chosen server. Pages talk back through web messages handled
 * in Nachricht. Shell messages carry an id and get an ok/result or error reply. Messages from
 * server pages, sent through an injected bridge script, switch server, quit, set the design or run
 * updates. The settings object einst is shared by all handlers and saved after each change. Suchen
 * scans private IPv4 networks in the background and reports each server it finds through Senden.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CalvoVex;

// Das App-Fenster. Es spricht einen vorhandenen Server an: die eingebettete
// App-Schale waehlt ihn aus, danach laedt die WebView dessen Seiten.
// Standardport ohne Angabe: 8420 (monitord).
internal sealed class Hauptfenster : Form
{
    /// <summary>
    /// Requests to this host are answered by WebResourceRequested from embedded files and never
    /// reach the network; it is also compared against navigation targets and message sources to
    /// tell the shell from server pages.
    /// </summary>
    private const string AppHost = "app.lanvedor-media";
    private const string Start = $"https://{AppHost}/index.html";
    /// <summary>
    /// The client has a 4 second timeout and Status adds its own token, so the shorter limit wins:
    /// 1500 ms in the scan, but 4 s for Pruefen's 5000 ms. With the proxy off, LAN addresses are
    /// asked directly.
    /// </summary>
    private static readonly HttpClient http = new(new HttpClientHandler
    {
        UseProxy = false,
    })
    { Timeout = TimeSpan.FromSeconds(4) };

    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7, 13, 22) };
    /// <summary>
    /// Loaded once per window; handlers change it in place and call Speichern after each change.
    /// </summary>
    private readonly Einst einst = Einst.Laden();
    /// <summary>
    /// Set to MinValue so the first successful server page in each run triggers an update check.
    /// </summary>
    private DateTime letztePruefung = DateTime.MinValue;
    /// <summary>
    /// Token of the running network scan; it is replaced by each Suchen and cancelled when the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? suche;
    private bool vollbild;
    /// <summary>
    /// Window state before app full screen, restored when leaving it.
    /// </summary>
    private FormWindowState vorher;

    // Design-Namen mit ihrer Grundfarbe.
    private static readonly Dictionary<string, string> Designs = new()
    {
        ["lanvedor"] = "#070d16", ["dunkel"] = "#151618", ["hell"] = "#eef2f7", ["oled"] = "#000000",
        ["ozean"] = "#06191d", ["wald"] = "#0d1510", ["abend"] = "#170f1c", ["rubin"] = "#140a0d",
        ["sand"] = "#f3ede2", ["lavendel"] = "#f1eef9", ["silbermuschel"] = "#e6d9b4",
        ["kontrast"] = "#000000",
    };

    // Grundfarbe von Fenster und WebView nach dem gewaehlten Design; ausserhalb des
    // UI-Threads wird der Aufruf dorthin weitergereicht.
    private void Farbe()
    {
        // An unknown or null design falls back to the default colour. On a non-UI thread the
        // method queues itself and recomputes the colour there.
        var farbe = ColorTranslator.FromHtml(Designs.TryGetValue(einst.Design ?? "", out var hex) ? hex : "#070d16");
        if (InvokeRequired) { BeginInvoke(Farbe); return; }
        BackColor = farbe;
        web.DefaultBackgroundColor = farbe;
    }

    public Hauptfenster()
    {
        Text = "LANVEDOR Media";
        Icon = Programm.Symbol();
        BackColor = Color.FromArgb(7, 13, 22);
        MinimumSize = new Size(800, 560);
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        // Immer ein grosses Fenster, aber nicht Vollbild
        // (Element-Vollbild der Medienseiten bleibt ueber die WebView2-API moeglich).
        WindowState = FormWindowState.Maximized;
        KeyPreview = true;
        Controls.Add(web);
        // Applies the saved design colour, replacing the fixed BackColor set above.
        Farbe();
        // WebView setup runs on Load, once the form exists. Any failure in creating the core ends
        // in a message box and Close.
        Load += async (_, _) => { await Starten(); };
    }

    private async Task Starten()
    {
        try
        {
            // The user data folder sits under Programm.Ordner, so cookies and saved passwords
            // persist between runs. The flag lets media start without a click.
            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(Programm.Ordner, "WebView2"),
                options: new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Programm.T("Microsoft Edge WebView2 fehlt oder startet nicht. Bitte von microsoft.com/edge/webview2 installieren.\n\n",
                "Microsoft Edge WebView2 is missing or does not start. Please install it from microsoft.com/edge/webview2.\n\n") + ex.Message,
                "LANVEDOR Media", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        // Every handler below is registered before the first Navigate at the end, so the very
        // first load is already covered.
        var cw = web.CoreWebView2;
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.IsZoomControlEnabled = true;
        // Gespeicherte Groesse der Ansicht wieder herstellen und bei Aenderung merken
        // (Strg+Mausrad, Ctrl +/-, Seitenzoom).
        if (einst.Zoom is >= 0.25 and <= 5 && Math.Abs(einst.Zoom - 1) > 0.001) web.ZoomFactor = einst.Zoom;
        // Saves only when the zoom differs from the stored value by more than 0.001, so restoring
        // it at start writes nothing. Stored 1.25 and restored 1.25 saves nothing; a user zoom to
        // 1.5 saves 1.5.
        web.ZoomFactorChanged += (_, _) =>
        {
            if (Math.Abs(web.ZoomFactor - einst.Zoom) > 0.001) { einst.Zoom = web.ZoomFactor; einst.Speichern(); }
        };
        cw.Settings.AreBrowserAcceleratorKeysEnabled = true; // F5, Strg+R wie im Browser
        cw.Settings.IsPasswordAutosaveEnabled = true;
        // The version suffix lets the server recognise requests from this app.
        cw.Settings.UserAgent = cw.Settings.UserAgent + " CalvoVex/" + Programm.Version;

        // App-Oberflaeche aus den eingebetteten Ressourcen unter https://app.lanvedor-media/.
        cw.AddWebResourceRequestedFilter($"https://{AppHost}/*", CoreWebView2WebResourceContext.All);
        cw.WebResourceRequested += (_, e) =>
        {
            var pfad = "ui/" + new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            var stream = Programm.Ressource(pfad);
            if (stream == null) { e.Response = cw.Environment.CreateWebResourceResponse(null, 404, "Not found", ""); return; }
            // Only these four extensions get a specific type; anything else is served as
            // octet-stream.
            var ct = Path.GetExtension(pfad) switch { ".html" => "text/html; charset=utf-8", ".css" => "text/css; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8", ".png" => "image/png", _ => "application/octet-stream" };
            e.Response = cw.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + ct);
        };
        // Seiten ausserhalb der App-Schale bekommen eine Bruecke zum Programm
        // (Server wechseln, beenden, Design, Updates).
        await cw.AddScriptToExecuteOnDocumentCreatedAsync(
            "if (location.hostname !== 'app.lanvedor-media' && window.chrome && chrome.webview) {\n" +
            "  const s = (m) => chrome.webview.postMessage(JSON.stringify({ m }));\n" +
            "  window.LANVEDORApp = { art: 'windows', version: () => '" + Programm.Version + "', tv: () => false, serverWechseln: () => s('serverWechseln'), beenden: () => s('beenden'), tokenMerken: () => {}, designSetzen: (d) => chrome.webview.postMessage(JSON.stringify({ m: 'design', d: String(d) })),\n" +
            "    updatePruefen: () => s('updatePruefen'), updateInstallieren: () => s('updateInstallieren') };\n" +
            "  chrome.webview.addEventListener('message', (ev) => { const d = ev.data; if (d && d.lanvedorAppUpdate && window.lanvedorAppUpdate) window.lanvedorAppUpdate(d.lanvedorAppUpdate); });\n" +
            "}");

        // target=_blank-Links oeffnen im Browser statt ignoriert zu werden.
        cw.NewWindowRequested += (_, e) => { e.Handled = true; Programm.Oeffnen(e.Uri); };
        cw.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var ziel)) return;
            if (ziel.Host == AppHost || ziel.Scheme == "about" || ziel.Scheme == "data") return;
            // Der eingestellte Server darf in der WebView bleiben.
            if (Uri.TryCreate(einst.Server, UriKind.Absolute, out var server) &&
                ziel.Scheme == server.Scheme && ziel.Authority == server.Authority) return;
            e.Cancel = true; Programm.Oeffnen(e.Uri);
        };
        // A failed navigation that was not cancelled loads the shell with the escaped server in
        // the fragment. The AppHost check keeps a failing shell from reloading itself forever.
        cw.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess) Text = cw.DocumentTitle is { Length: > 0 } t ? t : "LANVEDOR Media";
            // Abgebrochene Navigationen uebergehen; sonst die Schale mit Fehlerhinweis laden.
            else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                     && !(cw.Source ?? "").Contains(AppHost))
                cw.Navigate(Start + "#fehler=" + Uri.EscapeDataString(einst.Server));
        };
        cw.DocumentTitleChanged += (_, _) => Text = cw.DocumentTitle is { Length: > 0 } t ? t : "LANVEDOR Media";
        cw.ContainsFullScreenElementChanged += (_, _) => Vollbild(cw.ContainsFullScreenElement);
        // Runs as an async void handler on the UI thread. Exceptions that escape Nachricht are not
        // caught here.
        cw.WebMessageReceived += async (_, e) => await Nachricht(e);

        Aktualisierung.Aufraeumen();
        // Second completion handler. It checks for updates at most once every 6 hours per run. The
        // timestamp is set before the 5 s wait, so navigations during the wait do not start
        // another check.
        cw.NavigationCompleted += async (_, e) =>
        {
            // Die Bruecke ist erst nach dem Ziel-Dokument da.
            if (e.IsSuccess && !(cw.Source ?? "").Contains(AppHost)
                && DateTime.UtcNow - letztePruefung >= TimeSpan.FromHours(6))
            {
                letztePruefung = DateTime.UtcNow;
                await Task.Delay(5000);
                var pruefung = await Aktualisierung.Pruefen();
                // Pruefen returns an anonymous object, so its kind is read by reflection. A
                // result without an "ereignis" property gives null and sends nothing.
                if ((pruefung.GetType().GetProperty("ereignis")?.GetValue(pruefung) as string) == "neu")
                    Senden(new { lanvedorAppUpdate = new
                    {
                        @event = "neuStill", version = Aktualisierung.Version,
                        durch = Programm.Version, hinweise = Aktualisierung.Hinweise,
                    } });
            }
        };
        // With a saved server the app skips the shell and goes straight there.
        if (!string.IsNullOrEmpty(einst.Server))
            cw.Navigate(einst.Server + "/");
        else
            cw.Navigate(Start);
    }

    /// <summary>
    /// Does nothing when the state is unchanged. Switching to Normal and back to Maximized makes
    /// the borderless window re-maximize even when it was already maximized.
    /// </summary>
    private void Vollbild(bool an)
    {
        if (an == vollbild) return;
        vollbild = an;
        if (an) { vorher = WindowState; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; }
        else { FormBorderStyle = FormBorderStyle.Sizable; WindowState = vorher; }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys k)
    {
        // F11 always toggles. Escape leaves app full screen only when no page element is full
        // screen. Otherwise Escape reaches the page, and ContainsFullScreenElementChanged then
        // calls Vollbild(false).
        if (k == Keys.F11) { Vollbild(!vollbild); return true; }   // F11 Vollbild, Esc zurueck
        if (k == Keys.Escape && vollbild && web.CoreWebView2?.ContainsFullScreenElement != true) { Vollbild(false); return true; }
        return base.ProcessCmdKey(ref msg, k);
    }

    // Nachricht an die Seite in der WebView.
    private void Senden(object o)
    {
        // Serializing first fixes the payload before any thread switch. Background callers, such
        // as the scan and update progress, are routed to the UI thread with BeginInvoke. Before
        // the core exists, nothing is posted.
        var json = JsonSerializer.Serialize(o);
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(() => web.CoreWebView2?.PostWebMessageAsJson(json));
        else web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Progress goes to the page as a string inside a "laden" update event.
    /// </summary>
    private void Fortschritt(int p) => Senden(new { lanvedorAppUpdate = new { @event = "laden", fortschritt = p.ToString(), version = Programm.Version } });

    private async Task Nachricht(CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode? d;
        try
        {
            // Messages that are not valid JSON strings are dropped without a reply.
            d = JsonNode.Parse(e.TryGetWebMessageAsString());
        }
        catch { return; }
        // A missing "m" becomes an empty string, which matches no branch.
        var meld = d?["m"]?.GetValue<string>() ?? "";
        // Nachrichten, die nicht von der App-Schale kommen, stammen von der Bruecke
        // der geladenen Server-Seite.
        if (!(Uri.TryCreate(e.Source, UriKind.Absolute, out var herkunft) && herkunft.Host == AppHost))
        {
            if (meld == "serverWechseln") web.CoreWebView2.Navigate(Start + "#wechseln");
            else if (meld == "beenden") Close();
            else if (meld == "updatePruefen") Senden(new { lanvedorAppUpdate = await Aktualisierung.Pruefen() });
            else if (meld == "updateInstallieren")
            {
                // Download progress streams to the page through Fortschritt while the install
                // runs.
                var z = await Aktualisierung.Installieren(Fortschritt);
                Senden(new { lanvedorAppUpdate = z });
                // Only the ereignis "installieren" closes the app; Environment.Exit ends the process
                // even if closing did not. The short delay lets the last message reach the page
                // first.
                if ((z.GetType().GetProperty("ereignis")?.GetValue(z) as string) == "installieren")
                {
                    await Task.Delay(300);
                    Close();
                    Environment.Exit(0);
                }
            }
            else if (meld == "design")
            {
                // Oberflaechen-Design uebernehmen, merken und die Grundfarbe anpassen.
                var wert = d?["d"]?.GetValue<string>() ?? "";
                if (Designs.ContainsKey(wert) && wert != einst.Design)
                { einst.Design = wert; einst.Speichern(); Farbe(); }
            }
            return;
        }
        // The id is echoed in the reply so the shell can match it to its request. A missing id is
        // 0.
        var id = d?["id"]?.GetValue<int>() ?? 0;
        var p = d?["p"];
        try
        {
            // Every branch runs on the UI thread, up to its first await. An unknown command throws
            // "?", which the catch turns into ok=false. An inner exception's message is preferred
            // when there is one.
            object? ergebnis = meld switch
            {
                "suchen" => Suchen(),
                "pruefen" => await Pruefen(p?["url"]?.GetValue<string>()),
                "verbinden" => Verbinden(p?["url"]?.GetValue<string>()),
                "vergessen" => Vergessen(p?["url"]?.GetValue<string>()),
                "hilfeLink" => Oeffnen("https://hilfe.example"),
                "info" => new
                {
                    version = Programm.Version, sprache = Programm.Deutsch ? "de" : "en", server = einst.Server, zuletzt = einst.Zuletzt,
                    design = einst.Design,
                },
                _ => throw new Exception("?"),
            };
            Senden(new { id, ok = true, ergebnis });
        }
        catch (Exception ex) { Senden(new { id, ok = false, fehler = ex.InnerException?.Message ?? ex.Message }); }
    }

    /// <summary>
    /// Reports true whatever the outcome of opening the link.
    /// </summary>
    private static object? Oeffnen(string? u) { Programm.Oeffnen(u); return true; }

    // Server-Angaben normalisieren: "host" reicht, http wird ergaenzt und ohne
    // Portangabe der monitord-Standardport 8420.
    public static string? Normal(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return null;
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = "http://" + s;
        s = s.TrimEnd('/');
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host)) return null;
        var port = u.IsDefaultPort && u.Scheme == "http" && !s.Substring(7).Contains(':') ? 8420 : u.Port;
        // Default ports are left out, so one server always yields one stored string.
        return u.Scheme + "://" + u.Host + (u.Scheme == "http" && port == 80 || u.Scheme == "https" && port == 443 ? "" : ":" + port);
    }

    /// <summary>
    /// Fetches /api/status within ms milliseconds. A non-string version also throws from GetValue.
    /// A missing name falls back to the app name.
    /// </summary>
    private static async Task<(string name, string version)> Status(string server, int ms)
    {
        using var cts = new CancellationTokenSource(ms);
        var json = JsonNode.Parse(await http.GetStringAsync(server + "/api/status", cts.Token));
        // A reply without "version" does not count as a LANVEDOR Media server.
        var version = json?["version"]?.GetValue<string>() ?? throw new Exception("kein LANVEDOR Media");
        return (json?["name"]?.GetValue<string>() ?? "LANVEDOR Media", version);
    }

    private async Task<object?> Pruefen(string? url)
    {
        var server = Normal(url) ?? throw new Exception(Programm.T("Bitte eine Adresse eingeben.", "Please enter an address."));
        // Any failure, whether timeout, bad JSON or missing version, is replaced by one message
        // that names the normalized address.
        try { var (name, v) = await Status(server, 5000); return new { server, name, v }; }
        catch { throw new Exception(Programm.T($"Unter {server} antwortet kein LANVEDOR Media. Läuft der Server, stimmt der Port?",
                                    $"No LANVEDOR Media answers at {server}. Is the server running, is the port right?")); }
    }

    private object? Verbinden(string? url)
    {
        // Keeps a most-recent-first list without duplicates, capped at 6. Connecting to b with
        // [a,b,c] gives [b,a,c].
        var server = Normal(url) ?? throw new Exception("?");
        einst.Server = server;
        einst.Zuletzt.Remove(server);
        einst.Zuletzt.Insert(0, server);
        if (einst.Zuletzt.Count > 6) einst.Zuletzt.RemoveRange(6, einst.Zuletzt.Count - 6);
        einst.Speichern();
        // Queued rather than immediate: Nachricht posts the ok reply first, and navigation away
        // happens after that.
        BeginInvoke(() => web.CoreWebView2.Navigate(server + "/"));
        return true;
    }

    // Eintrag aus der Liste loeschen und ggf. den Startserver leeren.
    private object? Vergessen(string? url)
    {
        // Matches the exact string given, not a normalized form. Clearing Server makes the next
        // start open the shell.
        einst.Zuletzt.Remove(url ?? "");
        if (einst.Server == url) einst.Server = "";
        einst.Speichern();
        return true;
    }

    // Lokale Netze nach Servern auf Port 8420 absuchen; jeder Fund wird gemeldet,
    // das Ende nur, solange die Suche nicht abgebrochen wurde.
    private object? Suchen()
    {
        // A new scan cancels the previous one, so only the latest scan can report "fertig".
        suche?.Cancel();
        var cts = suche = new CancellationTokenSource();
        // Localhost is tried even though loopback interfaces are skipped below.
        var ziele = new List<string> { "http://localhost:8420" };
        foreach (var netz in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (netz.OperationalStatus != OperationalStatus.Up || netz.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var a in netz.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var b = a.Address.GetAddressBytes();
                if (b[0] != 10 && !(b[0] == 172 && b[1] >= 16 && b[1] <= 31) && !(b[0] == 192 && b[1] == 168)) continue;
                for (var h = 1; h < 255; h++)
                {
                    var ziel = $"http://{b[0]}.{b[1]}.{b[2]}.{h}:8420";
                    if (!ziele.Contains(ziel)) ziele.Add(ziel);
                }
            }
        }
        var gefunden = new ConcurrentDictionary<string, bool>();
        // Runs in the background. The method returns the target count at once, and that count
        // becomes the shell's reply.
        _ = Task.Run(async () =>
        {
            // Up to 64 probes run at once, each limited to 1500 ms. Failures for a host are
            // swallowed. The continuation runs on success or cancellation alike.
            await Parallel.ForEachAsync(ziele, new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = cts.Token },
                async (z, _) =>
                {
                    try
                    {
                        var (name, v) = await Status(z, 1500);
                        // The dictionary both counts hits for "fertig" and guards against
                        // reporting a server twice.
                        if (gefunden.TryAdd(z, true))
                            Senden(new { @event = "gefunden", daten = new { server = z, name, v } });
                    }
                    catch { }
                }).ContinueWith(_ =>
                {
                    if (!cts.IsCancellationRequested) Senden(new { @event = "fertig", daten = gefunden.Count });
                });
        });
        return ziele.Count;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Stops the scan so no more results are posted to a closing window.
        suche?.Cancel();
        base.OnFormClosing(e);
    }

}
