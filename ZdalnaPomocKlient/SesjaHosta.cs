/*
 * The sharing side of one session, after the user consented: it sends the list of screens and keeps
 * sending the chosen screen's picture, applies the technician's mouse and keys with SendInput and
 * hands file frames to the file receiver. It ends when the technician sends Koniec, the channel
 * closes or ct is cancelled, and then closes the channel.
 */
using System.Runtime.InteropServices;
using ZdalnaPomoc.Wspolne;

namespace ZdalnaPomoc.Klient;

internal static class SesjaHosta
{
    /// <summary>
    /// Exceptions end the session quietly unless ct was cancelled; in that case they propagate
    /// after the finally block has cleaned up.
    /// </summary>
    public static async Task ProwadzAsync(Kanal kanal, OdbiornikPlikow odbiornik, CancellationToken ct)
    {
        // Cancelled by ct, by NadawajAsync when a frame cannot be sent, or in finally; it stops
        // both the reading loop and the frame loop.
        using var koniec = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var ekrany = Screen.AllScreens;
        // FindIndex returns -1 when no screen is marked primary, so Max falls back to screen 0.
        var wybrany = Math.Max(0, Array.FindIndex(ekrany, e => e.Primary));
        // The button set last applied with SendInput; only differences from it become press or
        // release events.
        var przyciski = PrzyciskiMyszy.Brak;
        Task? nadawanie = null;
        try
        {
            // Names such as "1: 1920×1080" are listed in the order of ekrany, so a list index from
            // the technician is an index into ekrany.
            await kanal.WyslijAsync(TypKomunikatu.Ekrany,
                Protokol.Ekrany(ekrany.Select((e, i) => $"{i + 1}: {e.Bounds.Width}×{e.Bounds.Height}").ToArray()), ct);
            // The lambda reads wybrany for every frame, so a WybierzEkran switch shows from the
            // next frame on.
            nadawanie = NadawajAsync(kanal, () => ekrany[wybrany].Bounds, koniec);
            while (await kanal.OdbierzAsync(koniec.Token) is { } r && r.Typ != TypKomunikatu.Koniec)
            {
                switch (r.Typ)
                {
                    case TypKomunikatu.WybierzEkran:
                        var numer = Protokol.CzytajWybierzEkran(r.Dane);
                        // Out-of-range numbers, including -1, are ignored.
                        if (numer >= 0 && numer < ekrany.Length) wybrany = numer;
                        break;
                    case TypKomunikatu.Mysz:
                        // Coordinates are pixels of the chosen screen's picture and are offset by
                        // that screen's bounds.
                        przyciski = Wejscie.Mysz(ekrany[wybrany].Bounds, Protokol.CzytajMysz(r.Dane), przyciski);
                        break;
                    case TypKomunikatu.Klawisz:
                        Wejscie.Klawisz(Protokol.CzytajKlawisz(r.Dane));
                        break;
                    default:
                        odbiornik.Obsluz(r.Typ, r.Dane);
                        break;
                }
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // zerwane połączenie albo błędna ramka: sesja się kończy
        }
        finally
        {
            // Cancel first so the frame loop stops, dispose the channel, then wait for the frame
            // loop; it catches everything itself, so this await does not throw.
            koniec.Cancel();
            kanal.Dispose();
            if (nadawanie != null) await nadawanie;
        }
    }

    /// <summary>Wysyła kolejne klatki wybranego ekranu, każdą po wysłaniu poprzedniej; błąd kończy sesję.</summary>
    private static async Task NadawajAsync(Kanal kanal, Func<Rectangle> obszar, CancellationTokenSource koniec)
    {
        try
        {
            while (!koniec.IsCancellationRequested)
            {
                // Bounds are read again for each frame, so a change of screen also changes the
                // bitmap size.
                var b = obszar();
                byte[] klatka;
                using (var obraz = new Bitmap(b.Width, b.Height))
                {
                    using (var g = Graphics.FromImage(obraz))
                        g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    klatka = Protokol.Klatka(obraz);
                }
                await kanal.WyslijAsync(TypKomunikatu.Klatka, klatka, koniec.Token);
                // A 50 ms pause after each send caps the rate at below 20 frames a second, less
                // the capture and send time.
                await Task.Delay(50, koniec.Token);
            }
        }
        catch
        {
            // Any failure, cancellation included, cancels koniec, which also ends OdbierzAsync in
            // the reading loop.
            koniec.Cancel();
        }
    }

    /// <summary>Mysz i klawiatura tego komputera przez SendInput z user32.</summary>
    private static class Wejscie
    {
        /// <summary>
        /// Win32 INPUT type values, with MOUSEEVENTF_* and KEYEVENTF_KEYUP flags below;
        /// KlawiszPuszczony shares 0x0002 with LewyWcisniety but applies only to keyboard input.
        /// </summary>
        private const uint WejscieMyszy = 0, WejscieKlawiatury = 1;
        private const uint Ruch = 0x0001, LewyWcisniety = 0x0002, LewyPuszczony = 0x0004, PrawyWcisniety = 0x0008,
            PrawyPuszczony = 0x0010, SrodkowyWcisniety = 0x0020, SrodkowyPuszczony = 0x0040, Kolko = 0x0800,
            CalyPulpit = 0x4000, Bezwzgledny = 0x8000, KlawiszPuszczony = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        /// <summary>
        /// Both members start at offset 0, like the Win32 union, so INPUT takes the size of the
        /// larger MOUSEINPUT; that size is passed as cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DaneWejscia { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT { public uint type; public DaneWejscia u; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        private static void Wyslij(params INPUT[] wejscia)
            => SendInput((uint)wejscia.Length, wejscia, Marshal.SizeOf<INPUT>());

        private static INPUT Myszy(int dx, int dy, uint flagi, int dane = 0)
            => new() { type = WejscieMyszy, u = new() { mi = new() { dx = dx, dy = dy, dwFlags = flagi, mouseData = unchecked((uint)dane) } } };

        /// <summary>Przesuwa kursor na punkt obrazu ekranu, zmienia stan przycisków i kręci kółkiem; zwraca nowy stan przycisków.</summary>
        public static PrzyciskiMyszy Mysz(Rectangle ekran, (int X, int Y, PrzyciskiMyszy Przyciski, int Kolko) m, PrzyciskiMyszy poprzednie)
        {
            // Współrzędne bezwzględne to 0..65535 w obrębie całego wirtualnego pulpitu.
            var pulpit = SystemInformation.VirtualScreen;
            // Example: desktop at X 0 and 3840 wide, screen at X 1920, m.X 100 gives
            // (1920+100-0)*65535/3839 = 34483. Max(1, …) avoids dividing by zero on a one-pixel
            // desktop.
            var wejscia = new List<INPUT>
            {
                Myszy((ekran.X + m.X - pulpit.X) * 65535 / Math.Max(1, pulpit.Width - 1),
                      (ekran.Y + m.Y - pulpit.Y) * 65535 / Math.Max(1, pulpit.Height - 1), Ruch | Bezwzgledny | CalyPulpit),
            };
            foreach (var (przycisk, wcisniety, puszczony) in new[] { (PrzyciskiMyszy.Lewy, LewyWcisniety, LewyPuszczony),
                (PrzyciskiMyszy.Prawy, PrawyWcisniety, PrawyPuszczony), (PrzyciskiMyszy.Srodkowy, SrodkowyWcisniety, SrodkowyPuszczony) })
            {
                if (m.Przyciski.HasFlag(przycisk) != poprzednie.HasFlag(przycisk))
                    wejscia.Add(Myszy(0, 0, m.Przyciski.HasFlag(przycisk) ? wcisniety : puszczony));
            }
            if (m.Kolko != 0) wejscia.Add(Myszy(0, 0, Kolko, m.Kolko));
            // Move, button changes and wheel go in one SendInput call, in that order.
            Wyslij([.. wejscia]);
            // The returned set is passed back as poprzednie with the next mouse message.
            return m.Przyciski;
        }

        public static void Klawisz((Keys Kod, bool Wcisniety) k)
            => Wyslij(new INPUT { type = WejscieKlawiatury, u = new() { ki = new() { wVk = (ushort)k.Kod, dwFlags = k.Wcisniety ? 0 : KlawiszPuszczony } } });
    }
}
