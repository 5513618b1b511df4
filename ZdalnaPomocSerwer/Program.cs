/*
 * Starts the relay server: loads or creates its certificate file, so the fingerprint stays the same
 * across runs, and runs Posrednik on the given port until Ctrl+C.
 * Użycie: ZdalnaPomocSerwer [--port 5500] [--cert serwer.pfx] [--bez-przekazywania]
 */
using ZdalnaPomoc.Wspolne;

int port = 5500;
string plikCertyfikatu = "serwer.pfx";
bool przekaznik = true;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var p) && p is >= 1 and <= 65535:
            port = p; i++; break;
        case "--cert" when i + 1 < args.Length:
            plikCertyfikatu = args[++i]; break;
        case "--bez-przekazywania":
            przekaznik = false; break;
        default:
            Console.Error.WriteLine("Użycie: ZdalnaPomocSerwer [--port 5500] [--cert serwer.pfx] [--bez-przekazywania]");
            return 2;
    }
}

using var cert = Tls.WczytajLubUtworz(plikCertyfikatu, "ZdalnaPomoc");
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
await new Posrednik(cert, tekst => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {tekst}"), przekaznik)
    .UruchomAsync(port, cts.Token);
return 0;
