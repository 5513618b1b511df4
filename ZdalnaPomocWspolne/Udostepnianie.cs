/*
 * Runs the sharing side's wait loop. It registers with the relay server, shows the PIN it gets
 * back and keeps the link alive until the server announces a peer. Laczenie.ZestawAsync then tries
 * direct and relayed candidates, each secured by TLS with one certificate. The first candidate
 * that proves the token wins, and the user is asked for consent. A refusal, or any failure other
 * than cancellation of ct, starts a fresh round with a new PIN, while PinZmieniony and Stan report
 * progress.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ZdalnaPomoc.Wspolne;

/// <summary>
/// Strona udostępniająca: rejestruje PIN, czeka na sąsiada, a po połączeniu pyta
/// użytkownika o zgodę.
/// </summary>
public sealed class Udostepnianie : IDisposable
{
    public event Action<string>? PinZmieniony;
    public event Action<string>? Stan;

    /// <summary>Zwraca true, jeśli użytkownik zgadza się na połączenie z danym adresem.</summary>
    public Func<string, string, Task<bool>>? PytanieOZgode { get; set; }

    /// <summary>
    /// Created once per object, so every PIN round sends the same fingerprint in its host message;
    /// Dispose releases it, so it must outlive any wait.
    /// </summary>
    private readonly X509Certificate2 _cert = Tls.NowyCertyfikat("ZdalnaPomoc");

    /// <summary>
    /// Czeka na technika, za każdym razem z nowym PIN-em, aż ktoś się połączy i zgodę wyrazi
    /// użytkownik. Odmowa to normalny wynik, więc zaczynamy od zera, a nie pokazujemy błędu.
    /// </summary>
    public async Task<(Kanal Kanal, string Technik)> CzekajNaTechnikaAsync(Ustawienia u, string nazwa, CancellationToken ct)
    {
        for (; ; )
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                Stan?.Invoke("Łączenie z serwerem…");
                Komunikat? para;
                int port;
                using (var lacze = await LaczeSerwera.PolaczAsync(u, ct))
                {
                    port = lacze.PortLokalny;
                    await lacze.WyslijAsync(new Komunikat
                    {
                        T = "host",
                        Nazwa = nazwa,
                        Port = port,
                        Adresy = Gniazda.AdresyLokalne(),
                        Odcisk = Tls.Odcisk(_cert),
                    }, ct);

                    var h = await lacze.OdbierzAsync(ct);
                    // A reply whose T is not "pin", or one without a PIN, ends this round through
                    // the outer catch, which shows the server's Blad text if there is one and
                    // retries after five seconds.
                    if (h?.T != "pin" || h.Pin == null)
                        throw new IOException(h?.Blad ?? "Serwer odrzucił zgłoszenie.");

                    PinZmieniony?.Invoke(h.Pin);
                    Stan?.Invoke("Podaj ten PIN osobie, która ma Ci pomóc.");

                    para = await CzekajNaPareAsync(lacze, ct);
                    PinZmieniony?.Invoke(null);
                }
                // A null result means the server link returned nothing while waiting; that, or a
                // peer message without a token, simply starts a new round.
                if (para?.Token == null) continue;

                Stan?.Invoke("Zestawianie połączenia…");

                // Połączyć może się więcej niż jeden kandydat: kolejni są odrzucani,
                // żeby nie powstał drugi kanał do udostępnianego ekranu.
                var wybrano = 0;
                var technik = "?";
                var tokenBajty = Encoding.UTF8.GetBytes(para.Token);
                // Tryb Serwer disables direct candidates, Bezposrednie disables the relayed one,
                // and Auto allows both; the callback returns null to reject a candidate and the
                // channel to accept it.
                var kanal = await Laczenie.ZestawAsync(port, Gniazda.Kandydaci(para), async (strumien, adres, t) =>
                {
                    var ssl = new SslStream(strumien, false);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _cert,
                    }, t);

                    var k = new Kanal(ssl, adres);
                    var powitanie = await k.OdbierzAsync(t, 4096);
                    if (powitanie == null || powitanie.Value.Typ != TypKomunikatu.Powitanie)
                        return null;
                    var c = JsonSerializer.Deserialize<Komunikat>(powitanie.Value.Dane, LinieJson.Opcje);
                    // FixedTimeEquals takes the same time whichever byte differs and returns false
                    // on a length mismatch, so a wrong token is dropped without revealing how much
                    // of it matched.
                    if (c?.Token == null || !CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(c.Token), tokenBajty))
                        return null;

                    // Tylko pierwszy połączony jest brany pod uwagę.
                    if (Interlocked.CompareExchange(ref wybrano, 1, 0) != 0)
                        return null;
                    technik = Oczysc(c.Nazwa);
                    await k.WyslijAsync(TypKomunikatu.Wybrano, default, t);
                    return k;
                }, TimeSpan.FromSeconds(25), ct,
                   bezposrednio: u.Tryb != TrybPolaczenia.Serwer,
                   przekaznik: u.Tryb != TrybPolaczenia.Bezposrednie
                       ? (t => Laczenie.PrzezSerwerAsync(u, para.Token, t))
                       : null);

                try
                {
                    Stan?.Invoke("Oczekiwanie na Twoją zgodę…");
                    // With no handler set, consent counts as given; the answer is sent to the
                    // technician either way before the channel is kept or dropped.
                    var zgoda = PytanieOZgode == null || await PytanieOZgode(technik, kanal.AdresZdalny);
                    await kanal.WyslijAsync(zgoda ? TypKomunikatu.Zgoda : TypKomunikatu.Odmowa, default, ct);
                    if (zgoda) return (kanal, technik);
                    kanal.Dispose();
                    continue; // nowy PIN, nowe oczekiwanie
                }
                catch
                {
                    kanal.Dispose();
                    throw;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of ct ends the loop; a cancellation raised by an inner timeout
                // falls to the next catch and is retried.
                throw;
            }
            catch (Exception e)
            {
                // Clears the shown PIN before the five second pause; cancelling ct during the
                // pause throws out of the loop, since the delay sits outside the try.
                PinZmieniony?.Invoke(null);
                Stan?.Invoke(e.Message + " Ponawiam za chwilę…");
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
    }

    /// <summary>
    /// Returns the first message whose T is "peer", or null when a read returns null, and skips
    /// other messages. After every 25 seconds without a message it sends a ping, and the same
    /// pending read keeps running to be awaited on a later turn.
    /// </summary>
    private static async Task<Komunikat?> CzekajNaPareAsync(LaczeSerwera lacze, CancellationToken ct)
    {
        // Odbiór może przekroczyć interwał, więc jedna operacja na raz.
        var odczyt = lacze.OdbierzAsync(ct);
        for (; ; )
        {
            var wygrany = await Task.WhenAny(odczyt, Task.Delay(TimeSpan.FromSeconds(25), ct));
            ct.ThrowIfCancellationRequested();
            if (wygrany == odczyt)
            {
                var m = await odczyt;
                if (m == null || m.T == "peer") return m;
                odczyt = lacze.OdbierzAsync(ct); // coś nie tego, czytamy dalej
            }
            else
            {
                await lacze.WyslijAsync(new Komunikat { T = "ping" }, ct);
            }
        }
    }

    /// <summary>Nazwa technika trafia do okna użytkownika, więc odrzucamy sterujące znaki i ograniczamy długość.</summary>
    internal static string Oczysc(string? s)
        => string.IsNullOrWhiteSpace(s) ? "?" : new string(s.Where(c => !char.IsControl(c)).Take(80).ToArray());

    public void Dispose() => _cert.Dispose();
}
