/*
 * Opens a TLS connection to the configured server and exchanges messages over it as JSON lines.
 * PolaczAsync resolves the host, connects, authenticates and maps the failures to readable
 * IOExceptions. The resulting stream is reused either for messages or, after a relay request, as a
 * raw channel.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ZdalnaPomoc.Wspolne;

/// <summary>Połączenie z serwerem: strumień TLS, przez który biegną komunikaty.</summary>
public sealed class LaczeSerwera : IDisposable
{
    private readonly SslStream _ssl;
    public int PortLokalny { get; }

    private LaczeSerwera(SslStream ssl, int port)
    {
        _ssl = ssl;
        PortLokalny = port;
    }

    public static async Task<LaczeSerwera> PolaczAsync(Ustawienia u, CancellationToken ct)
    {
        // Only IPv4 is requested, and only the first resolved address is tried.
        var adresy = await Dns.GetHostAddressesAsync(u.Serwer, AddressFamily.InterNetwork, ct);
        if (adresy.Length == 0) throw new IOException($"Nie znaleziono adresu serwera „{u.Serwer}”.");
        Socket gniazdo = Gniazda.Nowe(0);
        try
        {
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10-second limit covers both the TCP connect and the TLS handshake.
            limit.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                await gniazdo.ConnectAsync(new IPEndPoint(adresy[0], u.Port), limit.Token);
                // długo stojące rejestracje nie mogą zginąć po cichu, gdy droga dostaje przerwy
                gniazdo.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                int portLokalny = ((IPEndPoint)gniazdo.LocalEndPoint!).Port;
                // With no fingerprint configured, the normal certificate policy check decides. With one set,
                // only the fingerprint match counts and chain errors are ignored.
                SslStream ssl = new(new NetworkStream(gniazdo, ownsSocket: true), false, (_, cert, _, bledy) =>
                    string.IsNullOrWhiteSpace(u.OdciskSerwera)
                        ? bledy == SslPolicyErrors.None
                        : Tls.OdciskZgodny(cert, u.OdciskSerwera));
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = u.Serwer
                }, limit.Token);
                return new LaczeSerwera(ssl, portLokalny);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IOException($"Serwer {u.Serwer}:{u.Port} nie odpowiada.");
            }
            catch (SocketException e)
            {
                throw new IOException($"Nie można połączyć się z serwerem {u.Serwer}:{u.Port} ({e.SocketErrorCode}).");
            }
            catch (AuthenticationException)
            {
                throw new IOException("Certyfikat serwera nie zgadza się z odciskiem zapisanym w ustawieniach.");
            }
        }
        catch
        {
            gniazdo.Dispose();
            throw;
        }
    }

    public Task WyslijAsync(Komunikat k, CancellationToken ct)
        => LinieJson.WyslijAsync(_ssl, k, ct);

    public Task<Komunikat?> OdbierzAsync(CancellationToken ct)
        => LinieJson.OdbierzAsync(_ssl, ct);

    /// <summary>
    /// Exposes the TLS stream itself; disposing it closes the connection.
    /// </summary>
    public Stream Strumien => _ssl;

    public void Dispose()
    {
        try { _ssl.Dispose(); } catch { }
    }
}
