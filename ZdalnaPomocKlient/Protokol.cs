/*
 * The payloads of the session messages, one encoder and one decoder each, shared by SesjaHosta
 * (the sharing side) and OknoZdalne (the technician). Numbers are little-endian.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Text.Json;
using ZdalnaPomoc.Wspolne;

namespace ZdalnaPomoc.Klient;

/// <summary>Przyciski myszy w komunikacie Mysz.</summary>
[Flags]
internal enum PrzyciskiMyszy : byte { Brak = 0, Lewy = 1, Prawy = 2, Srodkowy = 4 }

internal static class Protokol
{
    /// <summary>Ekrany: nazwy ekranów jako tablica JSON (UTF-8).</summary>
    public static byte[] Ekrany(string[] nazwy) => JsonSerializer.SerializeToUtf8Bytes(nazwy, LinieJson.Opcje);
    public static string[] CzytajEkrany(byte[] dane) => JsonSerializer.Deserialize<string[]>(dane, LinieJson.Opcje) ?? [];

    /// <summary>WybierzEkran: numer ekranu (4 B).</summary>
    public static byte[] WybierzEkran(int numer)
    {
        var dane = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(dane, numer);
        return dane;
    }
    public static int CzytajWybierzEkran(byte[] dane) => BinaryPrimitives.ReadInt32LittleEndian(dane);

    /// <summary>Mysz: x, y w pikselach obrazu (po 4 B), przyciski (1 B), obrót kółka (4 B).</summary>
    public static byte[] Mysz(int x, int y, PrzyciskiMyszy przyciski, int kolko)
    {
        var dane = new byte[13];
        BinaryPrimitives.WriteInt32LittleEndian(dane, x);
        BinaryPrimitives.WriteInt32LittleEndian(dane.AsSpan(4), y);
        dane[8] = (byte)przyciski;
        BinaryPrimitives.WriteInt32LittleEndian(dane.AsSpan(9), kolko);
        return dane;
    }
    public static (int X, int Y, PrzyciskiMyszy Przyciski, int Kolko) CzytajMysz(byte[] dane)
        => (BinaryPrimitives.ReadInt32LittleEndian(dane), BinaryPrimitives.ReadInt32LittleEndian(dane.AsSpan(4)),
            (PrzyciskiMyszy)dane[8], BinaryPrimitives.ReadInt32LittleEndian(dane.AsSpan(9)));

    /// <summary>Klawisz: kod klawisza Windows (2 B), 1 = wciśnięty, 0 = puszczony (1 B).</summary>
    public static byte[] Klawisz(Keys kod, bool wcisniety)
    {
        var dane = new byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(dane, (ushort)kod);
        dane[2] = wcisniety ? (byte)1 : (byte)0;
        return dane;
    }
    public static (Keys Kod, bool Wcisniety) CzytajKlawisz(byte[] dane)
        => ((Keys)BinaryPrimitives.ReadUInt16LittleEndian(dane), dane[2] == 1);

    /// <summary>Klatka: obraz ekranu jako JPEG.</summary>
    public static byte[] Klatka(Bitmap obraz)
    {
        using var s = new MemoryStream();
        obraz.Save(s, ImageFormat.Jpeg);
        return s.ToArray();
    }
    public static Image CzytajKlatke(byte[] dane) => Image.FromStream(new MemoryStream(dane));
}
