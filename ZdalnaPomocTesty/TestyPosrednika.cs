/*
 * Integration tests that start a real Posrednik on loopback with a fresh certificate, with
 * SerwerTestowy building matching Ustawienia and running the sharing side in the background. They
 * cover pairing in direct and relayed mode, refusal, wrong-PIN lockout, rejected tokens and
 * registrations, and relayed mode with relaying switched off.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ZdalnaPomoc.Wspolne;

namespace ZdalnaPomoc.Testy;

/// <summary>Posrednik na wolnym porcie 127.0.0.1 i Ustawienia, które wskazują go z odciskiem.</summary>
public sealed class SerwerTestowy : IDisposable
{
    /// <summary>
    /// A new certificate for each server; Ustawienia carries its fingerprint, so the client's check
    /// against the server matches.
    /// </summary>
    private readonly X509Certificate2 _cert = Tls.NowyCertyfikat("ZdalnaPomoc");
    private readonly CancellationTokenSource _cts = new();
    public readonly int Port;

    public SerwerTestowy(bool przekaznik = true)
    {
        // Binding port 0 gets a free port from the system; the listener is stopped so Posrednik
        // can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // Started without awaiting; it runs until Dispose cancels _cts.
        _ = new Posrednik(_cert, _ => { }, przekaznik).UruchomAsync(Port, _cts.Token);
    }

    public Ustawienia Ustawienia(TrybPolaczenia tryb = TrybPolaczenia.Auto)
        => new() { Serwer = "127.0.0.1", Port = Port, OdciskSerwera = Tls.Odcisk(_cert), Tryb = tryb };

    /// <summary>Udostępnianie czeka w tle; zwraca zadanie i kolejne wydane PIN-y.</summary>
    public static (Task<(Kanal Kanal, string Technik)> Zadanie, Func<Task<string>> NastepnyPin) Udostepniaj(
        Udostepnianie us, Ustawienia u, CancellationToken ct)
    {
        // Each PIN goes into an unbounded channel so a test can await the first one and then the
        // next; null values are skipped.
        var piny = System.Threading.Channels.Channel.CreateUnbounded<string>();
        us.PinZmieniony += pin => { if (pin != null) piny.Writer.TryWrite(pin); };
        // Waiting runs on a pool thread so the test can connect as the technician while the sharer
        // waits.
        return (Task.Run(() => us.CzekajNaTechnikaAsync(u, "Anna", ct)), () => piny.Reader.ReadAsync(ct).AsTask());
    }

    public void Dispose() { _cts.Cancel(); _cert.Dispose(); }
}

public class TestyParowania
{
    [Theory]
    [InlineData(TrybPolaczenia.Bezposrednie)]
    [InlineData(TrybPolaczenia.Serwer)]
    public async Task TechnikIUdostepniajacyDostajaJedenKanal(TrybPolaczenia tryb)
    {
        using var serwer = new SerwerTestowy();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var us = new Udostepnianie();
        var (host, pin) = SerwerTestowy.Udostepniaj(us, serwer.Ustawienia(tryb), cts.Token);
        // The technician connects with the first PIN the sharer was given.
        using var kanalTechnika = await Technik.PolaczAsync(serwer.Ustawienia(tryb), await pin(), "Tomek", null, cts.Token);
        var (kanalHosta, technik) = await host;
        using var _ = kanalHosta;
        Assert.Equal("Tomek", technik);
        // Both ends must report a relayed channel only in Serwer mode.
        Assert.Equal(tryb == TrybPolaczenia.Serwer, kanalTechnika.PrzezSerwer);
        Assert.Equal(tryb == TrybPolaczenia.Serwer, kanalHosta.PrzezSerwer);
        // A frame from the sharer reaching the technician shows that both hold the same
        // connection.
        await kanalHosta.WyslijAsync(TypKomunikatu.Klatka, new byte[] { 7 }, cts.Token);
        var r = await kanalTechnika.OdbierzAsync(cts.Token);
        Assert.Equal((TypKomunikatu.Klatka, 7), (r!.Value.Typ, r.Value.Dane.Single()));
    }

    [Fact]
    public async Task OdmowaKonczySieBledemTechnikaINowymPinem()
    {
        using var serwer = new SerwerTestowy();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Consent is always refused.
        using var us = new Udostepnianie { PytanieOZgode = (_, _) => Task.FromResult(false) };
        var (host, pin) = SerwerTestowy.Udostepniaj(us, serwer.Ustawienia(TrybPolaczenia.Serwer), cts.Token);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await Technik.PolaczAsync(serwer.Ustawienia(TrybPolaczenia.Serwer), await pin(), "Tomek", null, cts.Token));
        Assert.Equal("Użytkownik odmówił połączenia.", e.Message);
        // After a refusal the sharer is given a new 4-digit PIN.
        Assert.Matches("^[0-9]{4}$", await pin());
        cts.Cancel();
        // Cancelling ct must end the sharer's wait with a cancellation exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host);
    }

    [Fact]
    public async Task ZlyPinAPoPieciuBlokada()
    {
        using var serwer = new SerwerTestowy();
        // Nobody is sharing here, so "1234" fails; the first five attempts get the plain error.
        for (int i = 0; i < 5; i++)
            Assert.Equal("Nieprawidłowy PIN.", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Technik.PolaczAsync(serwer.Ustawienia(), "1234", "Tomek", null))).Message);
        // The sixth attempt gets the lockout message instead.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Technik.PolaczAsync(serwer.Ustawienia(), "1234", "Tomek", null));
        Assert.StartsWith("Zbyt wiele błędnych prób", e.Message);
    }

    [Fact]
    public async Task SerwerOdrzucaZlyTokenIZleZgloszenie()
    {
        using var serwer = new SerwerTestowy();
        // Token "AB" was never issued, so the server refuses the relay.
        var e = await Assert.ThrowsAsync<IOException>(() => Laczenie.PrzezSerwerAsync(serwer.Ustawienia(), "AB", default));
        Assert.Equal("Nieważny token połączenia.", e.Message);
        using var lacze = await LaczeSerwera.PolaczAsync(serwer.Ustawienia(), default);
        // This registration must be answered with the error message.
        await lacze.WyslijAsync(new Komunikat { T = "host", Port = 4000, Odcisk = "AB" }, default);
        Assert.Equal("Nieprawidłowe zgłoszenie.", (await lacze.OdbierzAsync(default))?.Blad);
    }
}

public class TestyBezPrzekazywania
{
    [Fact]
    public async Task TrybSerwerZawodziBledemSerwera()
    {
        // Relaying switched off: the technician in Serwer mode must fail with a timeout whose
        // message contains "wyłączone".
        using var serwer = new SerwerTestowy(przekaznik: false);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var us = new Udostepnianie();
        var (host, pin) = SerwerTestowy.Udostepniaj(us, serwer.Ustawienia(TrybPolaczenia.Serwer), cts.Token);
        var e = await Assert.ThrowsAsync<TimeoutException>(async () =>
            await Technik.PolaczAsync(serwer.Ustawienia(TrybPolaczenia.Serwer), await pin(), "Tomek", null, cts.Token));
        Assert.Contains("wyłączone", e.Message);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host);
    }
}
