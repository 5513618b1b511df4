/*
 * Sends one file over a channel as frames: a start frame with size and name, data chunks, then an
 * end frame. A cancel frame is sent if anything fails after the start.
 */
using System.Buffers.Binary;
using System.Text;

namespace ZdalnaPomoc.Wspolne;

/// <summary>Wysyłanie plików po kanale — po jednym naraz.</summary>
public static class NadawcaPlikow
{
    /// <param name="postep">(wysłane, razem) w bajtach.</param>
    public static async Task WyslijAsync(Kanal kanal, string sciezka,
        Action<long, long>? postep = null, CancellationToken ct = default)
    {
        // The channel's semaphore keeps frames from two files from interleaving.
        await kanal.BlokadaPlikow.WaitAsync(ct); // plik po pliku: następny czeka na zwolnienie blokady
        try
        {
            await using FileStream plik = new(sciezka, FileMode.Open, FileAccess.Read,
                FileShare.Read, 81920, useAsync: true);
            long rozmiar = plik.Length;
            byte[] nazwa = Encoding.UTF8.GetBytes(Path.GetFileName(sciezka));
            // Header layout: an 8-byte little-endian size, then the UTF-8 name. For "a.txt" of 100 bytes the
            // header is 13 bytes.
            byte[] start = new byte[8 + nazwa.Length];
            BinaryPrimitives.WriteInt64LittleEndian(start, rozmiar);
            nazwa.CopyTo(start, 8);
            await kanal.WyslijAsync(TypKomunikatu.PlikStart, start, ct);
            try
            {
                byte[] bufor = new byte[65536];
                long wyslano = 0;
                while (wyslano < rozmiar)
                {
                    // Reads never exceed the size announced in the header, so growth during the send is not
                    // transmitted. Shrinking produces n == 0 and an error.
                    int n = await plik.ReadAsync(bufor.AsMemory(0, (int)Math.Min(bufor.Length, rozmiar - wyslano)), ct);
                    if (n == 0) throw new IOException("Plik zmienił się w trakcie wysyłania.");
                    await kanal.WyslijAsync(TypKomunikatu.PlikDane, bufor.AsMemory(0, n), ct);
                    wyslano += n;
                    postep?.Invoke(wyslano, rozmiar);
                }
                await kanal.WyslijAsync(TypKomunikatu.PlikKoniec, default, ct);
            }
            catch
            {
                // CancellationToken.None lets the notice go out even after ct was cancelled. Its own failure is
                // ignored so the original exception is rethrown.
                try { await kanal.WyslijAsync(TypKomunikatu.PlikAnuluj, default, CancellationToken.None); } catch { }
                throw;
            }
        }
        finally
        {
            kanal.BlokadaPlikow.Release();
        }
    }
}
