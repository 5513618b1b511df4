/*
 * Accepts TLS connections on one port and routes each one by the type of its first JSON line. A
 * host registers and gets a random four-digit PIN. A technician redeems that PIN to swap
 * connection details with the host. Two relay connections that carry the same token are joined,
 * and their bytes are copied both ways. All connection tasks share the host table (keyed by PIN)
 * and the relay table (keyed by token); the failure table sits behind a lock. The required order
 * is host, then join (which creates the token), then relay from both sides within the token
 * lifetime.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZdalnaPomoc.Wspolne;

/// <summary>
/// Serwer pośredniczący: łączy strony (Technik ↔ Komputer wskazany przez PIN) i — gdy
/// połączenie bezpośrednie nie jest możliwe (zapory, router) — przekazuje strumienie
/// między nimi. Wykorzystuje wyłącznie ruch TCP wychodzący do niego.
/// </summary>
public sealed class Posrednik
{
    /// <summary>
    /// The window starts at an address's first failure; once it is older than five minutes, the
    /// count starts again.
    /// </summary>
    private static readonly TimeSpan OknoBledow = TimeSpan.FromMinutes(5);
    private const int MaksHostowNaAdres = 30;
    /// <summary>
    /// After five wrong PINs in the window, Ile is 5 and 5 &gt;= 5, so the sixth join is refused
    /// before its PIN is looked at.
    /// </summary>
    private const int MaksBlednychPinow = 5;
    /// <summary>
    /// When false, a join creates no relay entry and every relay request gets an error.
    /// </summary>
    private readonly bool _przekaznik;
    private readonly X509Certificate2 _cert;
    private readonly Action<string> _log;
    private readonly ConcurrentDictionary<string, Przekaz> _przekazy = new();
    private readonly ConcurrentDictionary<string, Oczekujacy> _hosty = new();
    /// <summary>
    /// Keyed by client IP with IPv4-mapped addresses reduced to IPv4. Ile counts failures and Od is
    /// the time of the first one. It is a plain Dictionary, so every access holds lock(_bledy).
    /// </summary>
    private readonly Dictionary<IPAddress, (int Ile, DateTime Od)> _bledy = new();

    public Posrednik(X509Certificate2 cert, Action<string> log, bool przekaznik = true)
    {
        _cert = cert;
        _log = log;
        _przekaznik = przekaznik;
    }

    public async Task UruchomAsync(int port, CancellationToken ct)
    {
        // Gdy system obsługuje IPv6, nasłuch na podwójnym stosie (także dla IPv4).
        using Socket nasluch = Socket.OSSupportsIPv6
            ? new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp) { DualMode = true }
            : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        nasluch.Bind(new IPEndPoint(Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any, port));
        nasluch.Listen(100);
        _log($"Nasłuch na porcie {port}. Przekazywanie danych: {(_przekaznik ? "włączone" : "wyłączone")}. Odcisk certyfikatu (SHA-256): {Tls.Odcisk(_cert)}");
        try
        {
            while (true)
            {
                var klient = await nasluch.AcceptAsync(ct);
                // The task is not awaited, so a slow handshake never holds up the next Accept.
                // ObsluzAsync catches everything itself.
                _ = Task.Run(() => ObsluzAsync(klient, ct));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs the TLS handshake, reads one JSON line and hands the stream to the matching handler.
    /// The socket is disposed when the handler returns, so a handler must not return while its
    /// stream is still in use.
    /// </summary>
    private async Task ObsluzAsync(Socket gniazdo, CancellationToken ct)
    {
        // W IPv6 obcy adres jest v4-w-v6 (::ffff:x.x.x.x) — na użytek limitów
        // liczy się sama część IPv4.
        var zdalny = (IPEndPoint)gniazdo.RemoteEndPoint!;
        var adres = new IPEndPoint(zdalny.Address.IsIPv4MappedToIPv6 ? zdalny.Address.MapToIPv4() : zdalny.Address, zdalny.Port);
        try
        {
            gniazdo.NoDelay = true;
            gniazdo.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            using var surowy = new NetworkStream(gniazdo, ownsSocket: true);
            await using var ssl = new SslStream(surowy, leaveInnerStreamOpen: false);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15-second limit covers only the handshake and the first line. The handlers get
            // the plain ct and set their own limits.
            limit.CancelAfter(TimeSpan.FromSeconds(15));
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                { ServerCertificate = _cert }, limit.Token);

            var k = await LinieJson.OdbierzAsync(ssl, limit.Token);
            // An unknown or missing type, or an empty line at end of stream (null), falls through
            // and closes the connection with no reply.
            switch (k?.T)
            {
                case "host": await ObsluzHostaAsync(ssl, k, adres, ct); break;
                case "join": await ObsluzTechnikaAsync(ssl, k, adres, ct); break;
                case "relay": await ObsluzPrzekazAsync(ssl, k, adres, ct); break;
            }
        }
        catch { /* uszkodzone/nieobsługiwane połączenie kończy się po cichu */ }
        finally { gniazdo.Dispose(); }
    }

    /// <summary>
    /// A registered host waiting for a technician. Zapis serialises writes to its stream between
    /// the host's own handler and the technician's handler.
    /// </summary>
    sealed class Oczekujacy
    {
        public required SslStream Strumien;
        public required Komunikat Zgloszenie;
        public required IPEndPoint Adres;
        public readonly SemaphoreSlim Zapis = new(1, 1);
    }

    /// <summary>
    /// Pairing state for one token. Pierwszy is the first relay stream to arrive. Sparowano, set
    /// under lock(p), closes the entry to any later arrival. Koniec is completed when the copying
    /// ends.
    /// </summary>
    sealed class Przekaz
    {
        public DateTime Wygasa;
        public SslStream? Pierwszy;
        public bool Sparowano;
        public readonly TaskCompletionSource Koniec = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private async Task ObsluzHostaAsync(SslStream ssl, Komunikat k, IPEndPoint adres, CancellationToken ct)
    {
        // Rejects a port outside 1–65535, an Odcisk that is not exactly 64 characters, or more
        // than 8 addresses.
        if (k.Port is < 1 or > 65535 || (k.Odcisk?.Length != 64) || (k.Adresy?.Length ?? 0) > 8)
        {
            await Blad(ssl, "Nieprawidłowe zgłoszenie.", ct);
            return;
        }
        // Caps the server at 2000 waiting hosts and any one address at 30. The per-address count
        // scans every entry.
        if (_hosty.Count >= MaksHostow || _hosty.Values.Count(h => h.Adres.Address.Equals(adres.Address)) >= MaksHostowNaAdres)
        {
            await Blad(ssl, "Serwer jest przeciążony, spróbuj później.", ct);
            return;
        }
        var host = new Oczekujacy { Strumien = ssl, Zgloszenie = k, Adres = adres };
        string pin;
        // For example, GetInt32 returning 42 gives the PIN "0042". On a collision TryAdd fails and
        // a new PIN is drawn; with at most 2000 of 10000 PINs in use, the loop ends.
        do { pin = RandomNumberGenerator.GetInt32(10000).ToString("D4"); }
        while (!_hosty.TryAdd(pin, host));
        _log($"{adres.Address}: {Udostepnianie.Oczysc(k.Nazwa)} czeka na pomoc.");
        try
        {
            // Wysyłanie do hosta idzie przez wspólną blokadę — tę samą, której używa
            // obsługa Technika, więc linie JSON nigdy się nie przeplatają.
            await host.Zapis.WaitAsync(ct);
            try { await LinieJson.WyslijAsync(ssl, new Komunikat { T = "pin", Pin = pin }, ct); }
            finally { host.Zapis.Release(); }
            using var z = CancellationTokenSource.CreateLinkedTokenSource(ct);
            z.CancelAfter(WaznoscPinu);
            // Keeps the PIN alive until the host disconnects or 30 minutes pass; incoming lines
            // are ignored. Afterwards, the key-value removal drops the entry only if the PIN still
            // maps to this host.
            while (await LinieJson.OdbierzAsync(ssl, z.Token) is not null) { }
        }
        finally { _hosty.TryRemove(new KeyValuePair<string, Oczekujacy>(pin, host)); }
    }

    private async Task ObsluzTechnikaAsync(SslStream ssl, Komunikat k, IPEndPoint adres, CancellationToken ct)
    {
        if (Zablokowany(adres.Address)) { await Blad(ssl, "Zbyt wiele błędnych prób. Odczekaj kilka minut.", ct); return; }
        Oczekujacy? host;
        // Any malformed request or unknown PIN counts as a failure. TryRemove makes a PIN
        // single-use, so a second technician with the same PIN fails.
        if (k.Port is < 1 or > 65535 || k.Adresy?.Length > 8 || k.Pin is not { Length: 4 } pin || !pin.All(char.IsAsciiDigit) || !_hosty.TryRemove(k.Pin, out host))
        { ZapiszBlad(adres.Address); _log($"{adres.Address}: błędny PIN."); await Blad(ssl, "Nieprawidłowy PIN.", ct); return; }
        // 32 random bytes become a 64-character hex token, which both sides later present to
        // relay.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        if (_przekaznik)
        {
            var teraz = DateTime.UtcNow;
            // Drops expired entries that were never paired before adding a new one. This keeps the
            // table from growing with tokens nobody used.
            foreach (var wpis in _przekazy.Where(p => p.Value.Wygasa < teraz && !p.Value.Sparowano).ToList())
                _przekazy.TryRemove(wpis);
            _przekazy[token] = new Przekaz { Wygasa = teraz + WaznoscTokenu };
        }
        _log($"{adres.Address} ({Udostepnianie.Oczysc(k.Nazwa)}) -> {host.Adres.Address} ({Udostepnianie.Oczysc(host.Zgloszenie.Nazwa)})");
        // Goes through the host's write lock so this line cannot interleave with the host
        // handler's "pin" line. If the send fails, the technician gets an error, and the PIN is
        // already used up.
        await host.Zapis.WaitAsync(ct);
        try { await LinieJson.WyslijAsync(host.Strumien, new Komunikat
        { T = "peer", Token = token, Nazwa = k.Nazwa, AdresPubliczny = adres.Address.ToString(), PortPubliczny = adres.Port,
          Port = k.Port, Adresy = k.Adresy }, ct); }
        catch { await Blad(ssl, "Komputer użytkownika rozłączył się.", ct); return; }
        finally { host.Zapis.Release(); }
        // The technician receives the host's fingerprint, its public address as seen here, and its
        // self-reported port and addresses. The host received the same details about the
        // technician, minus the fingerprint.
        await LinieJson.WyslijAsync(ssl, new Komunikat
        { T = "peer", Token = token, Nazwa = host.Zgloszenie.Nazwa, Odcisk = host.Zgloszenie.Odcisk,
          AdresPubliczny = host.Adres.Address.ToString(), PortPubliczny = host.Adres.Port,
          Port = host.Zgloszenie.Port, Adresy = host.Zgloszenie.Adresy }, ct);
    }

    private async Task ObsluzPrzekazAsync(SslStream ssl, Komunikat k, IPEndPoint adres, CancellationToken ct)
    {
        if (!_przekaznik)
        { await Blad(ssl, "Przekazywanie danych przez serwer jest wyłączone.", ct); return; }
        if (k.Token is null || !_przekazy.TryGetValue(k.Token, out var p) || p.Wygasa < DateTime.UtcNow)
        { await Blad(ssl, "Nieważny token połączenia.", ct); return; }
        SslStream? pierwszy;
        // Exactly one of three outcomes per arrival: the first stores itself, the second takes the
        // first and marks the pair, and any later one gets null.
        lock (p)
        {
            if (p.Sparowano) { pierwszy = null; }
            else if (p.Pierwszy is null) { p.Pierwszy = ssl; pierwszy = ssl; }
            else { pierwszy = p.Pierwszy; p.Sparowano = true; }
        }
        if (pierwszy is null) { await Blad(ssl, "Nieważny token połączenia.", ct); return; }

        // The first side's handler must stay here until copying ends; returning would dispose its
        // socket in ObsluzAsync.
        if (pierwszy == ssl)
        {
            // Pierwszy czeka na parę; brak drugiej strony w terminie kończy oczekiwanie.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(WaznoscTokenu);
            // On timeout, Sparowano is forced to true so a late second side is refused. If the
            // second side had already paired, the handler waits for the copy to finish instead.
            try { await p.Koniec.Task.WaitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                bool juzSparowano;
                lock (p) { juzSparowano = p.Sparowano; p.Sparowano = true; }
                // druga strona dołączyła równo z upływem limitu — czekamy na koniec przekazywania
                if (juzSparowano) await p.Koniec.Task.WaitAsync(ct);
            }
            _przekazy.TryRemove(k.Token, out _);
            return;
        }

        // The token is removed once paired, so it cannot be reused.
        _przekazy.TryRemove(k.Token, out _);
        _log($"Przekazywanie danych: {adres.Address} <-> serwer <-> druga strona.");
        try
        {
            var ok = new Komunikat { T = "ok" };
            await LinieJson.WyslijAsync(pierwszy, ok, ct);
            await LinieJson.WyslijAsync(ssl, ok, ct);
            using var koniec = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // 81920-byte buffers. Each direction runs independently until either side closes.
            var a = pierwszy.CopyToAsync(ssl, 81920, koniec.Token);
            var b = ssl.CopyToAsync(pierwszy, 81920, koniec.Token);
            await Task.WhenAny(a, b);
            // Once one direction ends, both streams are cancelled and disposed so the other copy
            // stops too. Its exceptions are swallowed.
            koniec.Cancel();
            try { pierwszy.Dispose(); } catch { }
            try { ssl.Dispose(); } catch { }
            try { await Task.WhenAll(a, b); } catch { }
        }
        finally
        {
            // Releases the first side's handler, whether the copy ended normally or by failure.
            p.Koniec.TrySetResult();
            _log($"Koniec przekazywania danych ({adres.Address}).");
        }
    }

    private static Task Blad(Stream s, string tekst, CancellationToken ct)
        => LinieJson.WyslijAsync(s, new Komunikat { T = "err", Blad = tekst }, ct);

    private const int MaksHostow = 2000;
    private static readonly TimeSpan WaznoscPinu = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan WaznoscTokenu = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Stale entries are purged only above 10000 addresses; below that, an expired entry is dropped
    /// when its own address is checked.
    /// </summary>
    private bool Zablokowany(IPAddress ip)
    {
        lock (_bledy)
        {
            var teraz = DateTime.UtcNow;
            // Ograniczenie zużycia pamięci, gdy ktoś losuje adresy do zalania licznika.
            if (_bledy.Count > 10000)
                foreach (var ip2 in _bledy.Where(p => teraz - p.Value.Od > OknoBledow).Select(p => p.Key).ToList())
                    _bledy.Remove(ip2);
            if (!_bledy.TryGetValue(ip, out var w))
                return false;
            if (teraz - w.Od > OknoBledow)
            { _bledy.Remove(ip); return false; }
            return w.Ile >= MaksBlednychPinow;
        }
    }

    private void ZapiszBlad(IPAddress ip)
    {
        lock (_bledy)
        {
            var teraz = DateTime.UtcNow;
            // For example, a failure at 10:00 gives (1, 10:00), one at 10:03 gives (2, 10:00), and
            // one at 10:06 starts again with (1, 10:06).
            _bledy[ip] = _bledy.TryGetValue(ip, out var w) && teraz - w.Od <= OknoBledow
                ? (w.Ile + 1, w.Od)
                : (1, teraz);
        }
    }
}
