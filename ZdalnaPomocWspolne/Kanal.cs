/*
 * Sends and receives typed binary frames over a stream: a 1-byte type, a 4-byte little-endian
 * length, then the data. Writes from several callers are serialised by a semaphore. Reads take no
 * lock, so they rely on a single reader at a time.
 */
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZdalnaPomoc.Wspolne;

/// <summary>
/// Ramkowany kanał: typ komunikatu (1 B), długość danych (4 B, little-endian) i dane.
/// </summary>
public sealed class Kanal : IDisposable
{
    /// <summary>
    /// 64 MiB, the default upper bound for one frame's data.
    /// </summary>
    public const int MaksRozmiar = 67108864;

    private readonly Stream _strumien;
    private readonly SemaphoreSlim _zapis = new(1, 1);
    public string AdresZdalny { get; }
    public bool PrzezSerwer => AdresZdalny == Laczenie.AdresPrzekaznika;
    public SemaphoreSlim BlokadaPlikow { get; } = new(1, 1);

    private int _zamkniety;

    public Kanal(Stream strumien, string adresZdalny)
    {
        _strumien = strumien; AdresZdalny = adresZdalny;
    }

    public async Task WyslijAsync(TypKomunikatu typ, ReadOnlyMemory<byte> dane = default, CancellationToken ct = default)
    {
        var naglowek = new byte[5];
        naglowek[0] = (byte)typ;
        BinaryPrimitives.WriteInt32LittleEndian(naglowek.AsSpan(1), dane.Length);
        // Header, data and flush all happen under one lock, so concurrent senders cannot
        // interleave frames.
        await _zapis.WaitAsync(ct);
        try
        {
            await _strumien.WriteAsync(naglowek, ct);
            if (!dane.IsEmpty)
                await _strumien.WriteAsync(dane, ct);
            await _strumien.FlushAsync(ct);
        }
        finally { _zapis.Release(); }
    }

    /// <summary>null = połączenie zamknięte.</summary>
    public async Task<(TypKomunikatu Typ, byte[] Dane)?> OdbierzAsync(CancellationToken ct = default, int maksRozmiar = MaksRozmiar)
    {
        var naglowek = new byte[5];
        // Fewer than 5 header bytes, including a header cut short, means the peer closed, and the
        // method returns null.
        if (await _strumien.ReadAtLeastAsync(naglowek, 5, throwOnEndOfStream: false, ct) < 5)
            return null;
        int rozmiar = BinaryPrimitives.ReadInt32LittleEndian(naglowek.AsSpan(1));
        // The size is checked before allocating, so a corrupt length cannot force a huge buffer. A
        // body cut short throws from ReadExactlyAsync.
        if (rozmiar < 0 || rozmiar > maksRozmiar)
            throw new InvalidDataException("Nieprawidłowy rozmiar komunikatu.");
        var dane = new byte[rozmiar];
        if (rozmiar > 0)
            await _strumien.ReadExactlyAsync(dane, ct);
        return ((TypKomunikatu)naglowek[0], dane);
    }

    public void Dispose()
    {
        // The Interlocked flag makes repeated or concurrent Dispose calls close the stream only
        // once.
        if (Interlocked.Exchange(ref _zamkniety, 1) != 0) { return; }
        try { _strumien.Dispose(); } catch { }
    }
}
