using Xunit;
using static CalvoVex.Tests.Lauf;

namespace CalvoVex.Tests;

// The rules that the jobs rest on.
public class RegelTests
{
    [Fact]
    public void Normal_completes_scheme_and_port()
    {
        Assert.Equal("http://host:8420", Hauptfenster.Normal(" host "));
        Assert.Equal("http://host:9000", Hauptfenster.Normal("host:9000"));
        Assert.Equal("http://host", Hauptfenster.Normal("http://host:80"));
        Assert.Equal("https://host", Hauptfenster.Normal("HTTPS://host"));
        Assert.Equal("https://host:8443", Hauptfenster.Normal("https://host:8443/"));
        Assert.Equal("http://host:8420", Hauptfenster.Normal("http://host/"));
        Assert.Null(Hauptfenster.Normal(""));
    }

    [Fact]
    public void Neuer_compares_part_by_part()
    {
        Assert.False(Aktualisierung.Neuer("1.2", "1.2.0"));
        Assert.True(Aktualisierung.Neuer("1.2.1", "1.2"));
        Assert.False(Aktualisierung.Neuer("1.2b", "1.2"));
        Assert.True(Aktualisierung.Neuer("1.10", "1.9.9"));
        Assert.False(Aktualisierung.Neuer("1.9.9", "2.0"));
        Assert.False(Aktualisierung.Neuer("3.0.0", "3.0.0"));
    }

    [Fact]
    public void Recent_list_puts_the_last_first_without_doubles_and_keeps_six()
    {
        using var lauf = new Lauf();
        lauf.Warten($"done {Schale}");
        foreach (var port in new[] { 1, 2, 3, 4, 5, 6, 7, 3 })
        {
            // Each of these addresses is silent, so the window comes back to the shell before the next.
            lauf.Senden($"{{\"m\":\"verbinden\",\"id\":{port},\"p\":{{\"url\":\"127.0.0.1:{port}\"}}}}");
            lauf.Warten($"done {Schale}#fehler=");
        }
        lauf.Senden("{\"m\":\"info\",\"id\":9}");
        lauf.Warten("\"zuletzt\":[\"http://127.0.0.1:3\",\"http://127.0.0.1:7\",\"http://127.0.0.1:6\",\"http://127.0.0.1:5\",\"http://127.0.0.1:4\",\"http://127.0.0.1:2\"]");
    }
}
