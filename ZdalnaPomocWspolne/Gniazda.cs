/*
 * Creates IPv4 TCP sockets bound to a chosen local port with address reuse turned on. It lists
 * this machine's usable IPv4 addresses and turns a peer's advertised addresses into a
 * duplicate-free list of endpoints to dial.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZdalnaPomoc.Wspolne;

public static class Gniazda
{
    /// <summary>
    /// Port 0 lets the system choose a free port. If any step fails, the socket is disposed before the
    /// exception is rethrown, so a caller never gets a half-configured socket.
    /// </summary>
    public static Socket Nowe(int portLokalny)
    {
        Socket g = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            if (OperatingSystem.IsWindows())
                g.ExclusiveAddressUse = false;
            // Reuse must be set before Bind; it lets the listener and the dialing sockets in Laczenie bind
            // the same local port.
            g.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            g.Bind(new IPEndPoint(IPAddress.Any, portLokalny));
            g.NoDelay = true;
            return g;
        }
        catch
        {
            g.Dispose();
            throw;
        }
    }

    /// <summary>Lokalne adresy IPv4 tego komputera (bez pętli zwrotnej i adresów link-local), najwyżej osiem.</summary>
    public static string[] AdresyLokalne()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up
                    && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                    && !a.ToString().StartsWith("169.254."))
                .Distinct()
                .Select(a => a.ToString())
                .Take(8)
                .ToArray();
        }
        catch { return []; }
    }

    /// <summary>Miejsca, w których wolno szukać drugiego z pary: jego adresy sieci lokalnej i publiczny.</summary>
    public static List<IPEndPoint> Kandydaci(Komunikat para)
    {
        List<IPEndPoint> lista = [];
        void Dodaj(string? adres, int port)
        {
            if (port < 1 || port > 65535 || !IPAddress.TryParse(adres, out IPAddress? ip)
                || ip.AddressFamily != AddressFamily.InterNetwork)
                return;
            IPEndPoint ep = new(ip, port);
            if (!lista.Contains(ep)) lista.Add(ep);
        }
        foreach (string a in para.Adresy ?? [])
            Dodaj(a, para.Port);
        Dodaj(para.AdresPubliczny, para.PortPubliczny);
        // The public address is tried with both the public and the local port, since either may be
        // reachable. Dodaj drops invalid, non-IPv4 and duplicate entries.
        Dodaj(para.AdresPubliczny, para.Port);
        return lista;
    }
}
