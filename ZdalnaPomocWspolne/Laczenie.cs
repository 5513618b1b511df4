/*
 * Races several ways of reaching the peer and returns the first channel whose handshake succeeds.
 * A listener accepts incoming connections and a dialer repeatedly connects to each candidate
 * endpoint, all on the same local port. An optional relay attempt goes through the server. Every
 * stream that connects is passed to the uzgodnij callback. A shared TaskCompletionSource picks the
 * winner, and cancelling the shared token stops all remaining attempts.
 */
using System.Net;
using System.Net.Sockets;

namespace ZdalnaPomoc.Wspolne;

/// <summary>Jak zestawić łączność z drugim z pary.
/// Równolegle ruszają próby bezpośrednie (nasłuch oraz wybieranie znanych adresów drugiej strony)
/// i, jeśli podano, droga przez serwer pośredniczący. Zwycięża droga, która pierwsza
/// przejdzie uzgodnienie kanału; pozostałe są porzucane.</summary>
public static class Laczenie
{
    /// <summary>
    /// Label passed to uzgodnij as the address of the relayed stream.
    /// </summary>
    public const string AdresPrzekaznika = "serwer pośredniczący";

    /// <summary>Łączy się z serwerem i prosi o przekazywanie ruchu pod podanym tokenem;
    /// po potwierdzeniu zwraca strumień tego połączenia.</summary>
    public static async Task<Stream> PrzezSerwerAsync(Ustawienia u, string token, CancellationToken ct)
    {
        LaczeSerwera lacze = await LaczeSerwera.PolaczAsync(u, ct);
        try
        {
            await lacze.WyslijAsync(new Komunikat { T = "relay", Token = token }, ct);
            Komunikat? odp = await lacze.OdbierzAsync(ct);
            if (odp?.T != "ok")
                throw new IOException(odp?.Blad ?? "Serwer nie zestawił połączenia.");
            return lacze.Strumien;
        }
        catch
        {
            lacze.Dispose();
            throw;
        }
    }

    /// <param name="kandydaci">Adresy drugiej strony, które wybierane są bezpośrednio, dopóki nie zapadnie wynik.</param>
    /// <param name="przekaznik">Próba przez serwer pośredniczący, startująca równolegle z bezpośrednimi.</param>
    /// <param name="opoznieniePrzekaznika">Opóźnienie, po którym rusza próba przez serwer.</param>
    public static async Task<Kanal> ZestawAsync(int portLokalny,
        IReadOnlyCollection<IPEndPoint> kandydaci,
        Func<Stream, string, CancellationToken, Task<Kanal>> uzgodnij,
        TimeSpan limit, CancellationToken ct, bool bezposrednio = true,
        Func<CancellationToken, Task<Stream>>? przekaznik = null,
        TimeSpan opoznieniePrzekaznika = default)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The overall limit and the caller's token both end every attempt through one linked
        // token.
        cts.CancelAfter(limit);
        // Continuations run asynchronously, so an attempt that calls TrySetResult does not run the
        // awaiting caller's code inline.
        TaskCompletionSource<Kanal> zwyciezca = new(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationToken token = cts.Token;
        // Written by the relay task and read only to build the timeout message.
        string? bladPrzekaznika = null;

        // An attempt is kept only if its handshake succeeds and it is the first to set the result.
        // Later successes and failures dispose their channel and stream.
        async Task Zajmij(Stream strumien, string adres)
        {
            Kanal? kanal = null;
            try { kanal = await uzgodnij(strumien, adres, token); }
            catch { /* ta próba przepadła — liczy się tylko udane uzgodnienie */ }
            if (kanal is null || !zwyciezca.TrySetResult(kanal))
            {
                kanal?.Dispose();
                strumien.Dispose();
            }
        }

        // The remote address is reported as "?" when it is not an IPEndPoint.
        Task Przyjmij(Socket g) => Zajmij(new NetworkStream(g, ownsSocket: true),
            (g.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?");

        async Task Sluchaj(Socket gniazdoNasluchu)
        {
            try
            {
                while (true)
                {
                    Socket g = await gniazdoNasluchu.AcceptAsync(token);
                    g.NoDelay = true;
                    // Not awaited, so accepting continues while earlier connections are still
                    // handshaking.
                    Przyjmij(g);
                }
            }
            catch { /* nasłuch zamknięty: koniec */ }
        }

        // Each connect attempt gets 3 seconds, and a failed one is retried after 400 ms until the
        // shared token is cancelled.
        async Task Wybieraj(IPEndPoint ep)
        {
            while (!token.IsCancellationRequested)
            {
                Socket? g = null;
                bool porazka;
                try
                {
                    g = Gniazda.Nowe(portLokalny);
                    using CancellationTokenSource proba = CancellationTokenSource.CreateLinkedTokenSource(token);
                    proba.CancelAfter(TimeSpan.FromSeconds(3));
                    await g.ConnectAsync(ep, proba.Token);
                    porazka = false;
                }
                catch { porazka = true; }
                if (porazka)
                {
                    g?.Dispose();
                    try { await Task.Delay(400, token); }
                    catch { return; }
                    continue;
                }
                // Once connected, the dialer stops even if the handshake then fails.
                await Przyjmij(g!);
                return;
            }
        }

        Socket? nasluch = null;
        try
        {
            if (bezposrednio)
            {
                nasluch = Gniazda.Nowe(portLokalny);
                // Backlog of 8 pending connections.
                nasluch.Listen(8);
                _ = Task.Run(() => Sluchaj(nasluch));
                foreach (IPEndPoint ep in kandydaci)
                    _ = Task.Run(() => Wybieraj(ep));
            }
            if (przekaznik is not null)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // opóźnienie, zanim ruszy droga przez serwer
                        if (opoznieniePrzekaznika > TimeSpan.Zero)
                            await Task.Delay(opoznieniePrzekaznika, token);
                        Stream strumien = await przekaznik(token);
                        await Zajmij(strumien, AdresPrzekaznika);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception e) { bladPrzekaznika = e.Message; }
                });

            using CancellationTokenRegistration rejestracja = token.Register(() =>
            {
                if (ct.IsCancellationRequested) zwyciezca.TrySetCanceled(ct);
                else zwyciezca.TrySetException(new TimeoutException(przekaznik is null
                    ? "Nie udało się zestawić bezpośredniego połączenia między komputerami "
                      + "(zapora lub router blokuje połączenie). Spróbuj trybu „przez serwer”."
                    : "Nie udało się zestawić połączenia"
                      + (bladPrzekaznika is not null ? " (serwer: " + bladPrzekaznika + ")" : "")
                      + ". Sprawdź, czy obie strony mają zgodny tryb połączenia."));
            });
            try
            {
                return await zwyciezca.Task;
            }
            finally
            {
                // Cancelling here also stops the attempts that lost.
                cts.Cancel(); // po wyniku: pozostałe próby i nasłuch kończą się
            }
        }
        finally
        {
            // Disposing the listener ends a pending AcceptAsync.
            nasluch?.Dispose();
        }
    }
}
