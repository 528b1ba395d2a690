using System.Net.NetworkInformation;
using Xunit;
using static CalvoVex.Tests.Lauf;

namespace CalvoVex.Tests;

// One test a job of the program, each through the built program as a user starts it.
public class JobTests
{
    // The program started with the stand-in server saved, showing its page.
    private static Lauf AufDerServerseite(Medienserver server)
    {
        var lauf = new Lauf(Mit($"{{\"Server\":\"{server.Adresse}\",\"Zuletzt\":[\"{server.Adresse}\"]}}"));
        lauf.Warten($"done {server.Adresse}/ Wohnzimmer");
        return lauf;
    }

    [Fact]
    public void Start_shows_the_shell_from_malformed_settings_and_brings_the_zoom_back()
    {
        string ordner;
        using (var lauf = new Lauf(Mit("{ kaputt")))
        {
            ordner = lauf.Ordner;
            lauf.Warten($"done {Schale} LANVEDOR Media");
            lauf.Titel("LANVEDOR Media");
            lauf.Senden("navigate https://app.lanvedor-media/fehlt.css");
            lauf.Warten("failed https://app.lanvedor-media/fehlt.css");
            lauf.Senden("zoom 1.5");
            lauf.Gespeichert("\"Zoom\": 1.5");
        }
        using (var lauf = new Lauf(ordner))
            lauf.Warten("zoom 1.5");
    }

    [Fact]
    public void Search_finds_the_server_on_localhost_8420()
    {
        // The search sends to every private /24 of this machine: only inside a loopback-only namespace.
        Assert.DoesNotContain(NetworkInterface.GetAllNetworkInterfaces(), n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
            && n.OperationalStatus == OperationalStatus.Up);
        using var server = new Medienserver("Wohnzimmer", "localhost", 8420);
        using var lauf = new Lauf();
        lauf.Warten($"done {Schale}");
        lauf.Senden("{\"m\":\"suchen\",\"id\":1}");
        lauf.Warten("message {\"id\":1,\"ok\":true,\"ergebnis\":1}");
        lauf.Warten("message {\"event\":\"gefunden\",\"daten\":{\"server\":\"http://localhost:8420\",\"name\":\"Wohnzimmer\",\"v\":\"2.3.0\"}}");
        lauf.Warten("message {\"event\":\"fertig\",\"daten\":1}");
    }

    [Fact]
    public void Check_answers_name_and_version_or_the_error()
    {
        using var server = new Medienserver("Wohnzimmer");
        var still = "http://127.0.0.1:" + Medienserver.FreierPort();
        using var lauf = new Lauf();
        lauf.Warten($"done {Schale}");
        lauf.Senden($"{{\"m\":\"pruefen\",\"id\":1,\"p\":{{\"url\":\"{server.Adresse.Substring(7)}\"}}}}");
        lauf.Warten($"message {{\"id\":1,\"ok\":true,\"ergebnis\":{{\"server\":\"{server.Adresse}\",\"name\":\"Wohnzimmer\",\"v\":\"2.3.0\"}}}}");
        lauf.Senden("{\"m\":\"pruefen\",\"id\":2,\"p\":{\"url\":\" \"}}");
        lauf.Warten("message {\"id\":2,\"ok\":false,\"fehler\":\"Please enter an address.\"}");
        lauf.Senden($"{{\"m\":\"pruefen\",\"id\":3,\"p\":{{\"url\":\"{still}\"}}}}");
        lauf.Warten($"message {{\"id\":3,\"ok\":false,\"fehler\":\"No LANVEDOR Media answers at {still}.");
    }

    [Fact]
    public void Connect_saves_the_server_goes_there_and_the_next_start_opens_it()
    {
        using var server = new Medienserver("Wohnzimmer");
        string ordner;
        using (var lauf = new Lauf())
        {
            ordner = lauf.Ordner;
            lauf.Warten($"done {Schale}");
            lauf.Senden($"{{\"m\":\"verbinden\",\"id\":1,\"p\":{{\"url\":\"{server.Adresse}/\"}}}}");
            lauf.Warten("message {\"id\":1,\"ok\":true,\"ergebnis\":true}");
            lauf.Warten($"done {server.Adresse}/ Wohnzimmer");
            lauf.Gespeichert($"\"Server\": \"{server.Adresse}\"");
        }
        using (var lauf = new Lauf(ordner))
            lauf.Warten($"done {server.Adresse}/ Wohnzimmer");
    }

    [Fact]
    public void Forget_drops_the_server_and_clears_the_start_server()
    {
        var still = "http://127.0.0.1:" + Medienserver.FreierPort();
        using var lauf = new Lauf(Mit($"{{\"Server\":\"{still}\",\"Zuletzt\":[\"{still}\",\"http://andere:8420\"]}}"));
        lauf.Warten($"done {Schale}#fehler=");
        lauf.Senden($"{{\"m\":\"vergessen\",\"id\":1,\"p\":{{\"url\":\"{still}\"}}}}");
        lauf.Warten("message {\"id\":1,\"ok\":true,\"ergebnis\":true}");
        lauf.Gespeichert("\"Server\": \"\"");
        Assert.DoesNotContain(still, lauf.Einstellungen);
        Assert.Contains("http://andere:8420", lauf.Einstellungen);
    }

    [Fact]
    public void Info_answers_version_language_server_list_and_design_and_help_opens()
    {
        using var lauf = new Lauf(Mit("{\"Server\":\"\",\"Zuletzt\":[\"http://a:8420\"],\"Design\":\"hell\"}"), "de_DE.UTF-8");
        lauf.Warten($"done {Schale}");
        lauf.Senden("{\"m\":\"info\",\"id\":1}");
        lauf.Warten($"message {{\"id\":1,\"ok\":true,\"ergebnis\":{{\"version\":\"{Programm.Version}\",\"sprache\":\"de\",\"server\":\"\",\"zuletzt\":[\"http://a:8420\"],\"design\":\"hell\"}}}}");
        lauf.Senden("{\"m\":\"hilfeLink\",\"id\":2}");
        lauf.Warten("message {\"id\":2,\"ok\":true,\"ergebnis\":true}");
    }

    [Fact]
    public void Bridge_saves_a_known_design_brings_the_shell_and_ends_the_program()
    {
        using var server = new Medienserver("Wohnzimmer");
        using var lauf = AufDerServerseite(server);
        lauf.Senden("{\"m\":\"design\",\"d\":\"gibtsnicht\"}");
        lauf.Senden("zoom 2");
        lauf.Gespeichert("\"Zoom\": 2");
        Assert.Contains("\"Design\": \"lanvedor\"", lauf.Einstellungen);
        lauf.Senden("{\"m\":\"design\",\"d\":\"hell\"}");
        lauf.Gespeichert("\"Design\": \"hell\"");
        lauf.Senden("{\"m\":\"serverWechseln\"}");
        lauf.Warten($"done {Schale}#wechseln");
        lauf.Senden($"navigate {server.Adresse}/");
        lauf.Warten($"done {server.Adresse}/");
        lauf.Senden("{\"m\":\"beenden\"}");
        Assert.True(lauf.Beendet(10000));
    }

    // Inside the loopback-only namespace the update server can't be reached.
    [Fact]
    public void Update_check_answers_the_server_page()
    {
        using var server = new Medienserver("Wohnzimmer");
        using var lauf = AufDerServerseite(server);
        lauf.Senden("{\"m\":\"updatePruefen\"}");
        lauf.Warten("message {\"lanvedorAppUpdate\":{\"ereignis\":\"fehler\",\"text\":\"The update server cannot be reached (");
    }

    [Fact]
    public void Update_install_checks_first_and_stops_at_its_error()
    {
        using var server = new Medienserver("Wohnzimmer");
        using var lauf = AufDerServerseite(server);
        lauf.Senden("{\"m\":\"updateInstallieren\"}");
        lauf.Warten("message {\"lanvedorAppUpdate\":{\"ereignis\":\"fehler\",\"text\":\"The update server cannot be reached (");
        Assert.False(lauf.Beendet(1000));
    }

    [Fact]
    public void Browsing_keeps_the_server_sends_other_hosts_out_and_titles_the_window()
    {
        using var server = new Medienserver("Wohnzimmer");
        using var lauf = AufDerServerseite(server);
        lauf.Titel("Wohnzimmer");
        lauf.Senden("navigate http://anderswo.example/");
        lauf.Warten("cancelled http://anderswo.example/");
        lauf.Senden("newwindow http://anderswo.example/neu");
        lauf.Warten("newwindow handled http://anderswo.example/neu");
        server.Dispose();
        lauf.Senden($"navigate {server.Adresse}/");
        lauf.Warten($"done {Schale}#fehler={Uri.EscapeDataString(server.Adresse)} LANVEDOR Media");
        lauf.Titel("LANVEDOR Media");
    }
}
