/*
 * Rebuilds incoming files from the frames of the file-transfer protocol. A start frame opens a new
 * file under a sanitized, non-colliding name. Data frames are written with a size check, an end
 * frame completes the file, and a cancel or mismatch deletes the partial file. Only one file is
 * open at a time.
 */
using System.Buffers.Binary;
using System.Text;

namespace ZdalnaPomoc.Wspolne;

/// <summary>Zapisuje przychodzące pliki do folderu; wołany dla każdej ramki.</summary>
public sealed class OdbiornikPlikow : IDisposable
{
    private readonly string _folder;
    /// <summary>
    /// Non-null only while a transfer is in progress.
    /// </summary>
    private FileStream? _plik;
    private string? _sciezka;
    /// <summary>
    /// Size announced in the start frame; _odebrano counts bytes written so far.
    /// </summary>
    private long _rozmiar;
    private long _odebrano;

    public OdbiornikPlikow(string? folder = null)
    {
        _folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ZdalnaPomoc");
    }

    public string Folder => _folder;

    /// <param name="postep">(nazwa pliku, odebrano, rozmiar).</param>
    public event Action<string, long, long>? Postep;
    public event Action<string>? Odebrano;

    /// <summary>Obsługuje ramkę pliku; true — ramka obsłużona, false — nie należy do przesyłania plików.</summary>
    public bool Obsluz(TypKomunikatu typ, byte[] dane)
    {
        switch (typ)
        {
            case TypKomunikatu.PlikStart:
                // A new start discards any unfinished file.
                Porzuc();
                if (dane.Length < 8) throw new InvalidDataException("Błędny nagłówek pliku.");
                _rozmiar = BinaryPrimitives.ReadInt64LittleEndian(dane);
                if (_rozmiar < 0) throw new InvalidDataException("Błędny rozmiar pliku.");
                _odebrano = 0;
                Directory.CreateDirectory(_folder);
                _sciezka = WolnaSciezka(BezpiecznaNazwa(Encoding.UTF8.GetString(dane, 8, dane.Length - 8)));
                // CreateNew throws rather than overwrite a file that appeared after WolnaSciezka checked the
                // name.
                _plik = new FileStream(_sciezka, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920);
                return true;
            case TypKomunikatu.PlikDane:
                // Data frames with no open file are ignored, for example after a discarded transfer.
                if (_plik is null) return true; // brak otwartego pliku: ramka pominięta
                if (_odebrano + dane.Length > _rozmiar)
                {
                    Porzuc();
                    throw new InvalidDataException("Odebrano więcej danych niż zapowiedziano.");
                }
                _plik.Write(dane);
                _odebrano += dane.Length;
                Postep?.Invoke(Path.GetFileName(_sciezka!), _odebrano, _rozmiar);
                return true;
            case TypKomunikatu.PlikKoniec:
                if (_plik is null) return true;
                // A file that ends with fewer bytes than announced is deleted without raising Odebrano.
                if (_odebrano != _rozmiar) { Porzuc(); return true; }
                _plik.Dispose();
                _plik = null;
                Odebrano?.Invoke(_sciezka!);
                return true;
            case TypKomunikatu.PlikAnuluj:
                Porzuc();
                return true;
            default:
                return false;
        }
    }

    private static string BezpiecznaNazwa(string nazwa)
    {
        // nazwa pochodzi od drugiej strony: zostaje sama nazwa pliku, bez ścieżki i niedozwolonych znaków
        nazwa = nazwa.Replace('\\', '/');
        // Drops everything up to the last slash or backslash, e.g. "..\\x/y.txt" becomes "y.txt".
        nazwa = nazwa[(nazwa.LastIndexOf('/') + 1)..];
        HashSet<char> zle = [.. Path.GetInvalidFileNameChars(), ':', '*', '?', '"', '<', '>', '|'];
        nazwa = new string(nazwa.Select(c => zle.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        // Names over 150 characters are cut to 100 characters plus the original extension.
        if (nazwa.Length > 150) nazwa = nazwa[..100] + Path.GetExtension(nazwa);
        return nazwa.Length == 0 ? "plik" : nazwa;
    }

    private string WolnaSciezka(string nazwa)
    {
        string sciezka = Path.Combine(_folder, nazwa);
        // Appends a counter until the name is free, e.g. "a.txt", then "a (1).txt", then "a (2).txt".
        for (int i = 1; File.Exists(sciezka); i++)
            sciezka = Path.Combine(_folder, $"{Path.GetFileNameWithoutExtension(nazwa)} ({i}){Path.GetExtension(nazwa)}");
        return sciezka;
    }

    private void Porzuc()
    {
        if (_plik is null) return;
        _plik.Dispose();
        _plik = null;
        // Deletion failures are ignored; the stream is already closed.
        try { File.Delete(_sciezka!); } catch { }
    }

    public void Dispose() => Porzuc();
}
