/*
 * Joins a sharing session as the technician. It sends the PIN to the relay server and takes one
 * reply, which must carry the token and the sharer's certificate fingerprint. Candidates are then
 * checked by TLS fingerprint and by a hello holding the token. The first channel answered with
 * Wybrano is returned only if the sharer sends Zgoda within 90 seconds; otherwise it is disposed
 * and an exception explains why.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ZdalnaPomoc.Wspolne;

/// <summary>
/// Wymiana PIN-u przez Twój serwer. Z serwerem rozmawiamy linie JSON-em,
/// a tym samym gniazdem przychodzi potem jego obwieszczenie o parze.
/// </summary>
public static class Technik
{
    public static async Task<Kanal> PolaczAsync(Ustawienia u, string pin, string nazwa, Action<string>? stan, CancellationToken ct = default)
    {
        stan?.Invoke("Łączenie z serwerem…");
        Komunikat? para;
        int port;
        using (var lacze = await LaczeSerwera.PolaczAsync(u, ct))
        {
            port = lacze.PortLokalny;

            await lacze.WyslijAsync(new Komunikat
            {
                T = "join",
                Pin = pin,
                Nazwa = nazwa,
                Port = port,
                Adresy = Gniazda.AdresyLokalne(),
            }, ct);

            para = await lacze.OdbierzAsync(ct);
        }
        if (para == null) throw new IOException("Serwer zamknął połączenie.");
        if (para.T != "peer" || para.Token == null || para.Odcisk == null)
            throw new InvalidOperationException(para.Blad ?? "Nieprawidłowa odpowiedź serwera.");

        stan?.Invoke("Zestawianie połączenia…");

        var powitanie = JsonSerializer.SerializeToUtf8Bytes(new Komunikat
        {
            T = "hello",
            Token = para.Token,
            Nazwa = nazwa,
        }, LinieJson.Opcje);

        var kanal = await Laczenie.ZestawAsync(port, Gniazda.Kandydaci(para), async (strumien, adres, t) =>
        {
            // Chain and name errors are ignored; the certificate is accepted only if its SHA-256
            // fingerprint equals the one the server relayed.
            var ssl = new SslStream(strumien, false, (_, cert, _, _) => Tls.OdciskZgodny(cert, para.Odcisk));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "zdalnapomoc",
            }, t);

            var k = new Kanal(ssl, adres);
            await k.WyslijAsync(TypKomunikatu.Powitanie, powitanie, t);
            var odp = await k.OdbierzAsync(t, 16);
            // Any reply other than Wybrano, including a closed channel, rejects this candidate.
            return odp is { Typ: TypKomunikatu.Wybrano } ? k : null;
        }, TimeSpan.FromSeconds(25), ct,
           bezposrednio: u.Tryb != TrybPolaczenia.Serwer,
           przekaznik: u.Tryb != TrybPolaczenia.Bezposrednie
               ? (t => Laczenie.PrzezSerwerAsync(u, para.Token, t))
               : null,
           opoznieniePrzekaznika: u.Tryb == TrybPolaczenia.Auto ? TimeSpan.FromSeconds(4) : TimeSpan.Zero);

        try
        {
            stan?.Invoke("Oczekiwanie na zgodę użytkownika…");
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source adds a 90 second limit without losing outside cancellation, which
            // the filter below tells apart from the timeout.
            limit.CancelAfter(TimeSpan.FromSeconds(90));
            bool zgoda;
            try
            {
                var r = await kanal.OdbierzAsync(limit.Token, 16);
                // Odmowa, any other type or a closed channel all count as refusal.
                zgoda = r is { Typ: TypKomunikatu.Zgoda };
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new InvalidOperationException("Użytkownik nie odpowiedział na prośbę o połączenie.");
            }
            if (!zgoda)
                throw new InvalidOperationException("Użytkownik odmówił połączenia.");
            return kanal;
        }
        catch
        {
            kanal.Dispose();
            throw;
        }
    }
}
