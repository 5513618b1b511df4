/*
 * Unit tests of the shared building blocks: address parsing and settings loading, Kanal frames,
 * JSON lines, the file receiver, endpoint candidates and TLS fingerprint comparison. Tests that
 * touch disk use fresh temp folders with GUID names and delete them afterwards.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using ZdalnaPomoc.Wspolne;

namespace ZdalnaPomoc.Testy;

public class TestyUstawien
{
    [Fact]
    public void UstawAdres_PrzyjmujeHostIPortIOdrzucaZlyPort()
    {
        var u = new Ustawienia();
        // The expected values show spaces trimmed and port 5500 used when no port is given.
        Assert.True(u.UstawAdres(" pomoc.local "));
        Assert.Equal(("pomoc.local", 5500, "pomoc.local"), (u.Serwer, u.Port, u.AdresTekstowo));
        Assert.True(u.UstawAdres("host:6000"));
        Assert.Equal(("host", 6000, "host:6000"), (u.Serwer, u.Port, u.AdresTekstowo));
        // An empty port, 0, a port above 65535 and an empty string are each rejected.
        foreach (var zly in new[] { "inny:", "inny:0", "inny:70000", "" })
            Assert.False(u.UstawAdres(zly));
        // Rejected input leaves the previous host and port as they were.
        Assert.Equal(("host", 6000), (u.Serwer, u.Port));
        var kopia = new Ustawienia();
        // AdresTekstowo must parse back to the same host and port.
        Assert.True(kopia.UstawAdres(u.AdresTekstowo));
        Assert.Equal((u.Serwer, u.Port), (kopia.Serwer, kopia.Port));
    }

    [Fact]
    public void Wczytaj_ZlyPlikWProfiluJestPomijany()
    {
        // XDG_CONFIG_HOME is pointed at a new temp folder that holds the profile copy of the
        // settings; finally restores the variable and deletes both files.
        var profil = Path.Combine(Path.GetTempPath(), "zp-" + Guid.NewGuid().ToString("N"));
        var obok = Path.Combine(AppContext.BaseDirectory, "ustawienia.json");
        var stary = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profil);
        try
        {
            Directory.CreateDirectory(Path.Combine(profil, "ZdalnaPomoc"));
            // Invalid JSON in the profile; a valid file sits beside the test binary.
            File.WriteAllText(Path.Combine(profil, "ZdalnaPomoc", "ustawienia.json"), "{ to nie jest json");
            File.WriteAllText(obok, """{ "serwer": "obok", "tryb": "Serwer" }""");
            var u = Ustawienia.Wczytaj();
            // Values come from the file beside the binary; the port stays 5500 because that file
            // gives none.
            Assert.Equal(("obok", 5500, TrybPolaczenia.Serwer), (u.Serwer, u.Port, u.Tryb));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", stary);
            Directory.Delete(profil, true);
            File.Delete(obok);
        }
    }
}

public class TestyKanalu
{
    [Fact]
    public async Task Ramka_PrzechodziTamIZPowrotem()
    {
        var s = new MemoryStream();
        // The same MemoryStream is written and then read, with the position reset to 0 between.
        await new Kanal(s, "x").WyslijAsync(TypKomunikatu.Klatka, new byte[] { 1, 2, 3 });
        s.Position = 0;
        var r = await new Kanal(s, "x").OdbierzAsync();
        Assert.Equal(TypKomunikatu.Klatka, r!.Value.Typ);
        Assert.Equal(new byte[] { 1, 2, 3 }, r.Value.Dane);
    }

    [Fact]
    public async Task ZbytDuzaRamkaRzucaAUcietyNaglowekDajeNull()
    {
        var naglowek = new byte[5];
        // A 5-byte header whose first byte is 0 and whose bytes 1..4 hold length 17; reading with
        // a 16-byte limit must throw.
        BinaryPrimitives.WriteInt32LittleEndian(naglowek.AsSpan(1), 17);
        await Assert.ThrowsAsync<InvalidDataException>(() => new Kanal(new MemoryStream(naglowek), "x").OdbierzAsync(default, 16));
        // Only 3 of the 5 header bytes: the stream ends, so the result is null and no exception is
        // thrown.
        Assert.Null(await new Kanal(new MemoryStream(naglowek[..3]), "x").OdbierzAsync());
    }
}

public class TestyLiniiJson
{
    [Fact]
    public async Task JednaLiniaNaKomunikatIResztaZostajeWStrumieniu()
    {
        var s = new MemoryStream();
        await LinieJson.WyslijAsync(s, new Komunikat { T = "pin", Pin = "0042" }, default);
        s.Write("reszta"u8);
        var tekst = Encoding.UTF8.GetString(s.ToArray());
        // Exactly one newline for the message, and the bytes written after it must stay unread.
        Assert.Equal(1, tekst.Count(c => c == '\n'));
        s.Position = 0;
        var k = await LinieJson.OdbierzAsync(s, default);
        Assert.Equal(("pin", "0042"), (k!.T, k.Pin));
        Assert.Equal("reszta", new StreamReader(s).ReadToEnd());
    }

    [Fact]
    public async Task ZbytDlugaLiniaRzuca()
        => await Assert.ThrowsAsync<InvalidDataException>(() =>
            LinieJson.OdbierzAsync(new MemoryStream(new byte[9000]), default));
}

public sealed class TestyOdbiornikaPlikow : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "zp-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// PlikStart payload: 8-byte little-endian size, then the UTF-8 name; Start(3, "a.txt") is 13
    /// bytes.
    /// </summary>
    private static byte[] Start(long rozmiar, string nazwa)
    {
        var b = new byte[8 + Encoding.UTF8.GetByteCount(nazwa)];
        BinaryPrimitives.WriteInt64LittleEndian(b, rozmiar);
        Encoding.UTF8.GetBytes(nazwa, b.AsSpan(8));
        return b;
    }

    [Fact]
    public void PlikDochodziCalyBezSciezkiIZWolnaNazwa()
    {
        using var o = new OdbiornikPlikow(_folder);
        var odebrane = new List<string>();
        o.Odebrano += odebrane.Add;
        for (int i = 0; i < 2; i++)
        {
            // The path parts in the name are dropped; the second identical file gets "a (1).txt".
            o.Obsluz(TypKomunikatu.PlikStart, Start(3, "..\\x/a.txt"));
            o.Obsluz(TypKomunikatu.PlikDane, [1, 2]);
            o.Obsluz(TypKomunikatu.PlikDane, [3]);
            o.Obsluz(TypKomunikatu.PlikKoniec, []);
        }
        Assert.Equal(["a.txt", "a (1).txt"], odebrane.Select(Path.GetFileName));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(odebrane[1]));
        // Obsluz returns false for a type that is not a file message.
        Assert.False(o.Obsluz(TypKomunikatu.Klatka, []));
    }

    [Fact]
    public void NiepelnyNadmiarowyLubAnulowanyPlikJestUsuwany()
    {
        using var o = new OdbiornikPlikow(_folder);
        o.Obsluz(TypKomunikatu.PlikStart, Start(3, "a.txt"));
        // 1 of 3 declared bytes and then PlikKoniec: the incomplete file must not remain.
        o.Obsluz(TypKomunikatu.PlikDane, [1]);
        o.Obsluz(TypKomunikatu.PlikKoniec, []);
        o.Obsluz(TypKomunikatu.PlikStart, Start(1, "a.txt"));
        // 2 bytes against a declared size of 1 throws.
        Assert.Throws<InvalidDataException>(() => o.Obsluz(TypKomunikatu.PlikDane, [1, 2]));
        o.Obsluz(TypKomunikatu.PlikStart, Start(1, "a.txt"));
        o.Obsluz(TypKomunikatu.PlikAnuluj, []);
        // No file of the three attempts may remain.
        Assert.Empty(Directory.GetFiles(_folder));
    }

    public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }
}

public class TestyGniazdITls
{
    [Fact]
    public void Kandydaci_BezPowtorzenIAdresowInnychNizIPv4()
    {
        // A duplicate, an IPv6 address and a non-address, and a public address equal to the local
        // one with the same port, all reduce to one IPv4 endpoint.
        var para = new Komunikat
        {
            Adresy = ["10.0.0.5", "10.0.0.5", "::1", "nie-adres"],
            Port = 4000, AdresPubliczny = "10.0.0.5", PortPubliczny = 4000,
        };
        Assert.Equal([new IPEndPoint(IPAddress.Parse("10.0.0.5"), 4000)], Gniazda.Kandydaci(para));
    }

    [Fact]
    public void OdciskZgodny_PomijaDwukropkiSpacjeIWielkoscLiter()
    {
        using var cert = Tls.NowyCertyfikat("test");
        var odcisk = Tls.Odcisk(cert);
        // Lowercase, colon-separated pairs with a space after the first pair, for example "ab
        // :12:cd".
        var zapis = string.Join(":", odcisk.ToLowerInvariant().Chunk(2).Select(c => new string(c))).Insert(2, " ");
        Assert.True(Tls.OdciskZgodny(cert, zapis));
        // Same length but different content, and a null certificate, must both fail.
        Assert.False(Tls.OdciskZgodny(cert, odcisk[1..] + "0"));
        Assert.False(Tls.OdciskZgodny(null, odcisk));
    }
}
