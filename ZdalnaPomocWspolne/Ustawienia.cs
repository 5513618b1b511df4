/*
 * Holds the relay server address, its fingerprint and the connection mode. They are read as JSON
 * from the user's profile or the program folder, and always saved to the profile.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZdalnaPomoc.Wspolne;

/// <summary>
/// Sposób łączenia. Bezpośredni nie ma pośrednika i potrafi działać w LAN-ie,
/// przez serwer idzie wszystko przez pośrednika, a Auto próbuje obu.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TrybPolaczenia>))]
public enum TrybPolaczenia { Auto, Bezposrednie, Serwer }

/// <summary>Adres serwera i tryb łączenia. Plik w Twoim profilu albo w katalogu programu.</summary>
public sealed class Ustawienia
{
    public string Serwer { get; set; } = "localhost";
    public int Port { get; set; } = 5500;
    public string OdciskSerwera { get; set; } = "";
    public TrybPolaczenia Tryb { get; set; } = TrybPolaczenia.Auto;

    private static readonly JsonSerializerOptions Opcje = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string PlikUzytkownika => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZdalnaPomoc", "ustawienia.json");

    /// <summary>Najpierw plik w Twoim profilu, a potem w katalogu programu.</summary>
    public static Ustawienia Wczytaj()
    {
        // The profile file comes first, so a saved copy overrides the one beside the program; a
        // file that fails to read or parse is skipped, and one holding JSON null yields defaults.
        foreach (var plik in new[] { PlikUzytkownika, Path.Combine(AppContext.BaseDirectory, "ustawienia.json") })
        {
            try
            {
                if (File.Exists(plik))
                    return JsonSerializer.Deserialize<Ustawienia>(File.ReadAllText(plik), Opcje) ?? new();
            }
            catch { /* zły plik, próbujemy dalej */ }
        }
        return new();
    }

    public void Zapisz()
    {
        var plik = PlikUzytkownika;
        Directory.CreateDirectory(Path.GetDirectoryName(plik)!);
        File.WriteAllText(plik, JsonSerializer.Serialize(this, Opcje));
    }

    /// <summary>
    /// The default port 5500 is left out, so the text round-trips through UstawAdres.
    /// </summary>
    public string AdresTekstowo => Port == 5500 ? Serwer : $"{Serwer}:{Port}";

    /// <summary>Przyjmuje "host" albo "host:port"; odrzuca port nieliczbowy lub spoza zakresu.</summary>
    public bool UstawAdres(string tekst)
    {
        tekst = tekst.Trim();
        if (tekst.Length == 0) return false;
        // The last colon splits host from port: "host:6000" gives Serwer "host" and Port 6000, and
        // "host:" fails. A leading colon, as in ":80", leaves i at 0, so the whole text becomes
        // the host with port 5500. A rejected input changes nothing.
        var i = tekst.LastIndexOf(':');
        if (i > 0)
        {
            if (!int.TryParse(tekst[(i + 1)..], out var p) || p is < 1 or > 65535) return false;
            Serwer = tekst[..i];
            Port = p;
        }
        else
        {
            Serwer = tekst;
            Port = 5500;
        }
        return true;
    }
}
