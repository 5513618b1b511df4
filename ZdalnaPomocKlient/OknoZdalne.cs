/*
 * The technician's window for one session: it shows the user's screen scaled to the window, sends
 * the mouse and keys over the picture in the remote screen's pixels, lets the technician choose
 * the screen and swap files with the user, and ends the session when it closes.
 */
using ZdalnaPomoc.Wspolne;

namespace ZdalnaPomoc.Klient;

internal sealed class OknoZdalne : Form
{
    private readonly Kanal _kanal;
    private readonly OdbiornikPlikow _odbiornik = new();
    private readonly ComboBox _cmbEkran = new();
    private readonly Button _btnPlik = new();
    private readonly Label _lblStan = new();
    private readonly Obraz _obraz = new();
    /// <summary>
    /// Tail of the send chain: each Wyslij replaces it with a task that first awaits the previous
    /// one, so messages leave in the order the handlers called Wyslij. It is only assigned from
    /// event handlers on the UI thread.
    /// </summary>
    private Task _kolejka = Task.CompletedTask;

    /// <summary>Obraz, który przyjmuje fokus, więc dostaje też klawisze strzałek, Tab i kółko myszy.</summary>
    private sealed class Obraz : PictureBox
    {
        public Obraz() { SetStyle(ControlStyles.Selectable, true); TabStop = true; }
        /// <summary>
        /// Returning true for every key keeps Tab and the arrows from moving focus, so they reach
        /// KeyDown and KeyUp instead.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;
    }

    public OknoZdalne(Kanal kanal)
    {
        _kanal = kanal;
        Text = "Zdalna pomoc – " + (kanal.PrzezSerwer ? "przez serwer" : kanal.AdresZdalny);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1024, 640);
        Font = new Font("Segoe UI", 9f);

        var pasek = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4) };
        _cmbEkran.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbEkran.Width = 160;
        // The index follows the order of the names received in Ekrany. SesjaHosta ignores any
        // number outside 0..count-1, so -1 (nothing selected) changes nothing.
        _cmbEkran.SelectedIndexChanged += (_, _) => Wyslij(TypKomunikatu.WybierzEkran, Protokol.WybierzEkran(_cmbEkran.SelectedIndex));
        _btnPlik.Text = "Wyślij plik użytkownikowi…";
        _btnPlik.AutoSize = true;
        _btnPlik.Click += Plik_Click;
        _lblStan.AutoSize = true;
        _lblStan.Margin = new Padding(8, 7, 0, 0);
        _lblStan.Text = "Połączono.";
        pasek.Controls.AddRange(_cmbEkran, _btnPlik, _lblStan);

        _obraz.Dock = DockStyle.Fill;
        _obraz.SizeMode = PictureBoxSizeMode.StretchImage;
        _obraz.BackColor = Color.Black;
        _obraz.MouseMove += (_, e) => Mysz(e, 0);
        // Focus is taken on a click so that the keys pressed after it go to the picture and are
        // sent.
        _obraz.MouseDown += (_, e) => { _obraz.Focus(); Mysz(e, 0); };
        _obraz.MouseUp += (_, e) => Mysz(e, 0);
        _obraz.MouseWheel += (_, e) => Mysz(e, e.Delta);
        // Handled stops the form from acting on the key itself.
        _obraz.KeyDown += (_, e) => { Wyslij(TypKomunikatu.Klawisz, Protokol.Klawisz(e.KeyCode, true)); e.Handled = true; };
        _obraz.KeyUp += (_, e) => { Wyslij(TypKomunikatu.Klawisz, Protokol.Klawisz(e.KeyCode, false)); e.Handled = true; };

        // WinForms docks controls from the end of the collection, so pasek takes the top strip
        // first and _obraz fills the rest; in the other order the picture would fill the whole
        // client area and sit under the bar.
        Controls.AddRange(_obraz, pasek);
        // These events are raised from Obsluz, which CzytajAsync calls on a pool thread, so label
        // changes go through Ui.
        _odbiornik.Odebrano += sciezka => Ui(() => _lblStan.Text = "Odebrano plik: " + sciezka);
        _odbiornik.Postep += (nazwa, odebrano, rozmiar) => Ui(() => _lblStan.Text = $"Odbieranie: {nazwa} {Procent(odebrano, rozmiar)}%");
        // Reading starts on Shown, when the handle exists, so Ui does not drop the first frames
        // and the screen list.
        Shown += (_, _) => Task.Run(CzytajAsync);
    }

    /// <summary>
    /// Queues the action on the UI thread without waiting; it is skipped once the form is disposed
    /// or before its handle exists. The catch covers the handle being destroyed between the check
    /// and BeginInvoke.
    /// </summary>
    private void Ui(Action akcja)
    {
        if (!IsDisposed && IsHandleCreated)
        {
            try { BeginInvoke(akcja); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// A zero total gives 100 instead of dividing by zero; 512 of 2048 gives 512*100/2048 = 25.
    /// </summary>
    private static long Procent(long czesc, long calosc) => calosc == 0 ? 100 : czesc * 100 / calosc;

    /// <summary>
    /// Wysyła w tle, ale po kolei, żeby np. wciśnięcie przycisku nie wyprzedziło ruchu; błąd
    /// wysyłania pokaże koniec odczytu.
    /// </summary>
    private void Wyslij(TypKomunikatu typ, byte[] dane) => _kolejka = WyslijPoAsync(_kolejka, typ, dane);

    private async Task WyslijPoAsync(Task poprzednie, TypKomunikatu typ, byte[] dane)
    {
        // The previous task never faults, because the catch below swallows every send error, so
        // the chain keeps going after a failure.
        await poprzednie.ConfigureAwait(false);
        try { await _kanal.WyslijAsync(typ, dane).ConfigureAwait(false); } catch { }
    }

    /// <summary>Punkt w oknie przeliczony na piksele obrazu zdalnego ekranu.</summary>
    private void Mysz(MouseEventArgs e, int kolko)
    {
        // Nothing is sent before the first frame or while the picture has no size, which also
        // avoids dividing by zero below.
        if (_obraz.Image is not { } obraz || _obraz.Width == 0 || _obraz.Height == 0) return;
        // Buttons come from Control.MouseButtons, the whole set held at this moment, not from e;
        // the host compares it with the previous set to produce presses and releases.
        var przyciski = (MouseButtons.HasFlag(MouseButtons.Left) ? PrzyciskiMyszy.Lewy : 0)
                        | (MouseButtons.HasFlag(MouseButtons.Right) ? PrzyciskiMyszy.Prawy : 0)
                        | (MouseButtons.HasFlag(MouseButtons.Middle) ? PrzyciskiMyszy.Srodkowy : 0);
        // StretchImage fills the control without keeping the aspect ratio, so x and y are scaled
        // separately; a 1920-pixel frame in a 960-pixel control turns e.X = 480 into 480*1920/960
        // = 960. Integer division truncates.
        Wyslij(TypKomunikatu.Mysz, Protokol.Mysz(e.X * obraz.Width / _obraz.Width, e.Y * obraz.Height / _obraz.Height, przyciski, kolko));
    }

    private async Task CzytajAsync()
    {
        var stan = "Sesja zakończona.";
        try
        {
            // The loop ends on a closed channel (null) or Koniec, which leaves stan at "Sesja
            // zakończona."; an exception replaces it below.
            while (await _kanal.OdbierzAsync() is { } r && r.Typ != TypKomunikatu.Koniec)
            {
                switch (r.Typ)
                {
                    case TypKomunikatu.Klatka:
                        // The JPEG is decoded on this thread; only the swap runs on the UI thread.
                        var klatka = Protokol.CzytajKlatke(r.Dane);
                        // The old frame is disposed only after the new one is in place, so the
                        // picture box never paints a disposed image.
                        Ui(() => { var stara = _obraz.Image; _obraz.Image = klatka; stara?.Dispose(); });
                        break;
                    case TypKomunikatu.Ekrany:
                        var ekrany = Protokol.CzytajEkrany(r.Dane);
                        Ui(() =>
                        {
                            _cmbEkran.Items.Clear();
                            _cmbEkran.Items.AddRange(ekrany);
                        });
                        break;
                    default:
                        _odbiornik.Obsluz(r.Typ, r.Dane);
                        break;
                }
            }
        }
        catch (Exception e)
        {
            stan = "Sesja przerwana: " + e.Message;
        }
        Ui(() =>
        {
            _lblStan.Text = stan;
            // The window stays open after the session ends; only the screen choice and file
            // sending are disabled.
            _btnPlik.Enabled = _cmbEkran.Enabled = false;
        });
    }

    /// <summary>
    /// ConfigureAwait(true) brings each await back to the UI thread, which lets the label and
    /// button be set directly below.
    /// </summary>
    private async void Plik_Click(object? sender, EventArgs e)
    {
        using var okno = new OpenFileDialog { Title = "Wybierz plik do wysłania", Multiselect = true };
        if (okno.ShowDialog(this) != DialogResult.OK) return;
        // Disabled while sending, so a second click cannot start another transfer at the same
        // time.
        _btnPlik.Enabled = false;
        try
        {
            foreach (var plik in okno.FileNames)
            {
                var nazwa = Path.GetFileName(plik);
                // Files go one after another; an exception stops the remaining ones and is
                // reported below.
                await Task.Run(() => NadawcaPlikow.WyslijAsync(_kanal, plik,
                    (wyslano, razem) => Ui(() => _lblStan.Text = $"Wysyłanie: {nazwa} {Procent(wyslano, razem)}%"))).ConfigureAwait(true);
                _lblStan.Text = "Wysłano: " + nazwa;
            }
        }
        catch (Exception ex)
        {
            _lblStan.Text = "Nie udało się wysłać pliku: " + ex.Message;
        }
        finally
        {
            // The window may have closed during an await.
            if (!IsDisposed) _btnPlik.Enabled = true;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Koniec idzie krótko i bez czekania na odpowiedź; potem kanał jest zamykany.
        try { _kanal.WyslijAsync(TypKomunikatu.Koniec, default, new CancellationTokenSource(1000).Token).Wait(1000); } catch { }
        // The channel, the receiver and the last frame are disposed only after Koniec has been
        // tried.
        _kanal.Dispose();
        _odbiornik.Dispose();
        _obraz.Image?.Dispose();
        base.OnFormClosed(e);
    }
}
