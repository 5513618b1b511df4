/*
 * The main window lets this computer either share its own screen or connect to another one by PIN.
 * Both paths first check and save the server address and connection mode through ZapiszSerwer. The
 * network work then runs on a thread-pool task, and screen updates are posted back to the window's
 * thread through Ui. While sharing runs, _ctsHosta is set and the same button stops it.
 * _kanalHosta holds the live session's channel so the file button can send over it. Each
 * successful helper connection opens its own window, OknoZdalne, and closing the
 * main window cancels sharing.
 */
using ZdalnaPomoc.Wspolne;

namespace ZdalnaPomoc.Klient;

/// <summary>
/// Jedno okno, dwie sprawy: dziecko udostępnia swój ekran, a technik łączy się z nim po PIN-ie.
/// Stan połączenia jest widoczny przez cały czas.
/// </summary>
internal sealed class OknoGlowne : Form
{
    private static string NazwaUzytkownika
        => $"{Environment.UserDomainName}\\{Environment.UserName} ({Environment.MachineName})";

    /// <summary>
    /// Loaded once when the window is built; ZapiszSerwer updates and saves it before every
    /// connection attempt.
    /// </summary>
    private readonly Ustawienia _ustawienia = Ustawienia.Wczytaj();
    /// <summary>
    /// Non-null exactly while the host loop runs, so Udostepnij_Click uses it to choose between
    /// starting and stopping; its finally block clears it.
    /// </summary>
    private CancellationTokenSource? _ctsHosta;
    /// <summary>
    /// Written only inside Ui callbacks, so it changes on the window's thread and Plik_Click reads
    /// it without races.
    /// </summary>
    private Kanal? _kanalHosta;

    private readonly TextBox _txtSerwer = new();
    private readonly ComboBox _cmbTryb = new();
    private readonly Button _btnUdostepnij = new();
    private readonly Label _lblPin = new();
    private readonly Label _lblStanHosta = new();
    private readonly Button _btnPlik = new();
    private readonly TextBox _txtPin = new();
    private readonly Button _btnPolacz = new();
    private readonly Label _lblStanTechnika = new();

    public OknoGlowne()
    {
        Text = "Zdalna pomoc";
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(390, 442);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);

        // Serwer i sposób połączenia.
        var lblSerwer = new Label { Text = "Serwer:", Location = new Point(12, 15), AutoSize = true };
        _txtSerwer.SetBounds(70, 12, 308, 23);
        _txtSerwer.Text = _ustawienia.AdresTekstowo;

        var lblTryb = new Label { Text = "Połączenie:", Location = new Point(12, 47), AutoSize = true };
        _cmbTryb.SetBounds(90, 44, 288, 23);
        _cmbTryb.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbTryb.Items.AddRange(["Automatycznie (bezpośrednio, w razie potrzeby przez serwer)",
                                 "Tylko bezpośrednio między komputerami",
                                 "Zawsze przez serwer"]);
        // Clamping keeps a stored mode outside the three list entries selectable: a saved value of
        // 5 selects index 2.
        _cmbTryb.SelectedIndex = Math.Clamp((int)_ustawienia.Tryb, 0, 2);

        // Sekcja: udostępnianie swojego ekranu.
        var grpHost = new GroupBox { Text = "Potrzebuję pomocy", Location = new Point(10, 77), Size = new Size(370, 235) };
        _btnUdostepnij.SetBounds(15, 25, 340, 36);
        _btnUdostepnij.Text = "Udostępnij mój ekran";
        _btnUdostepnij.Click += Udostepnij_Click;
        _lblPin.SetBounds(15, 66, 340, 70);
        _lblPin.Font = new Font("Segoe UI", 34f, FontStyle.Bold);
        _lblPin.TextAlign = ContentAlignment.MiddleCenter;
        _lblStanHosta.SetBounds(15, 140, 340, 50);
        _lblStanHosta.Text = "Kliknij przycisk, aby otrzymać PIN.";
        _btnPlik.SetBounds(15, 195, 340, 28);
        _btnPlik.Text = "Wyślij plik technikowi…";
        _btnPlik.Enabled = false;
        _btnPlik.Click += Plik_Click;
        grpHost.Controls.AddRange(_btnUdostepnij, _lblPin, _lblStanHosta, _btnPlik);

        // Sekcja: łączenie z użytkownikiem.
        var grpTech = new GroupBox { Text = "Pomagam komuś", Location = new Point(10, 322), Size = new Size(370, 110) };
        var lblPin = new Label { Text = "PIN od użytkownika:", Location = new Point(15, 33), AutoSize = true };
        _txtPin.SetBounds(150, 27, 80, 29);
        _txtPin.MaxLength = 4;
        _txtPin.Font = new Font("Segoe UI", 12f);
        _txtPin.TextAlign = HorizontalAlignment.Center;
        _btnPolacz.SetBounds(240, 26, 115, 31);
        _btnPolacz.Text = "Połącz";
        _btnPolacz.Click += Polacz_Click;
        _lblStanTechnika.SetBounds(15, 64, 340, 38);
        grpTech.Controls.AddRange(lblPin, _txtPin, _btnPolacz, _lblStanTechnika);

        Controls.AddRange(lblSerwer, _txtSerwer, lblTryb, _cmbTryb, grpHost, grpTech);
        // Pressing Enter anywhere in the window runs Polacz_Click.
        AcceptButton = _btnPolacz;
    }

    // ----- udostępnianie (dziecko) -----

    private void Ui(Action akcja)
    {
        // BeginInvoke queues the action without waiting, so background code never blocks on the
        // UI. This matters for the consent dialog. Updates for a window without a handle, or an
        // already disposed one, are dropped.
        if (!IsDisposed && IsHandleCreated)
        {
            // The handle can be destroyed between the check and the call; the update is then lost
            // instead of crashing the background task.
            try { BeginInvoke(akcja); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Returns false after a warning when the address is rejected, and both callers then abort.
    /// </summary>
    private bool ZapiszSerwer()
    {
        if (!_ustawienia.UstawAdres(_txtSerwer.Text))
        {
            MessageBox.Show(this, "Podaj adres serwera, np. pomoc.firma.local albo pomoc.firma.local:5500.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The mode is stored by list position, so the combo item order must match TrybPolaczenia;
        // Math.Max turns "no selection" (-1) into 0.
        _ustawienia.Tryb = (TrybPolaczenia)Math.Max(0, _cmbTryb.SelectedIndex);
        try { _ustawienia.Zapisz(); } catch { /* nieistotne – i tak połączymy się teraz */ }
        return true;
    }

    private async void Udostepnij_Click(object? sender, EventArgs e)
    {
        // A second click while sharing only cancels. The loop then ends in the
        // OperationCanceledException branch below, and finally restores the idle state.
        if (_ctsHosta is not null)
        {
            _ctsHosta.Cancel();
            return;
        }
        if (!ZapiszSerwer()) return;

        // The local copy lets finally dispose this exact source after the field has been cleared.
        var cts = _ctsHosta = new CancellationTokenSource();
        _btnUdostepnij.Text = "Zakończ udostępnianie";
        _txtSerwer.Enabled = _cmbTryb.Enabled = false;
        try
        {
            // ConfigureAwait(true) brings catch and finally back to the window's thread, so they
            // touch controls directly.
            await Task.Run(() => PetlaHostaAsync(cts.Token)).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Dziecko zakończyło udostępnianie.
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _ctsHosta = null;
            _kanalHosta = null;
            cts.Dispose();
            if (!IsDisposed)
            {
                _btnUdostepnij.Text = "Udostępnij mój ekran";
                _txtSerwer.Enabled = _cmbTryb.Enabled = true;
                _btnPlik.Enabled = false;
                _lblPin.Text = "";
                _lblStanHosta.Text = "Udostępnianie wyłączone.";
            }
        }
    }

    /// <summary>
    /// Trwa, dopóki dziecko nie anuluje udostępniania: po zakończonej sesji od razu
    /// wystawia nowy PIN, więc w gotowości może być ciągle któryś z komputerów w domu.
    /// </summary>
    private async Task PetlaHostaAsync(CancellationToken ct)
    {
        // Disposed when the loop ends, whether by cancellation or error.
        using var us = new Udostepnianie();
        // Digits are spaced for reading, so "1234" shows as "1 2 3 4"; a null PIN clears the
        // label.
        us.PinZmieniony += pin => Ui(() => _lblPin.Text = pin is null ? "" : string.Join(" ", pin.ToCharArray()));
        us.Stan += tekst => Ui(() => _lblStanHosta.Text = tekst);
        // Bridges the background wait and the modal dialog on the window's thread. Cancellation
        // answers false, so stopping sharing ends the wait even with the dialog open. TrySetResult
        // makes the later second answer harmless, and the default button is No.
        us.PytanieOZgode = async (technik, adres) =>
        {
            // Continuations run asynchronously, so the awaiting background code does not resume
            // inline inside the UI callback.
            var odpowiedz = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var rejestracja = ct.Register(() => odpowiedz.TrySetResult(false));
            Ui(() =>
            {
                Activate();
                var zgoda = MessageBox.Show(this,
                    $"{technik}\n(adres {adres})\n\nchce zobaczyć Twój ekran i sterować komputerem.\n\nCzy zezwalasz?",
                    "Zdalna pomoc – prośba o połączenie",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                odpowiedz.TrySetResult(zgoda == DialogResult.Yes);
            });
            return await odpowiedz.Task.ConfigureAwait(false);
        };

        using var odbiornik = new OdbiornikPlikow();
        odbiornik.Odebrano += sciezka =>
            Ui(() => _lblStanHosta.Text = "Odebrano plik: " + sciezka);

        // The loop exits only by exception: cancellation or failure while waiting, during a
        // session, or at the check below.
        while (true)
        {
            var (kanal, technik) = await us.CzekajNaTechnikaAsync(_ustawienia, NazwaUzytkownika, ct)
                                           .ConfigureAwait(false);
            Ui(() =>
            {
                _kanalHosta = kanal;
                _btnPlik.Enabled = true;
                _lblPin.Text = "";
                _lblStanHosta.Text = $"Połączono{(kanal.PrzezSerwer ? " przez serwer" : "")}: {technik}. Ta osoba widzi Twój ekran i może sterować komputerem.";
            });
            await SesjaHosta.ProwadzAsync(kanal, odbiornik, ct).ConfigureAwait(false);
            Ui(() =>
            {
                _kanalHosta = null;
                _btnPlik.Enabled = false;
                _lblStanHosta.Text = "Sesja zakończona.";
            });
            // This stops a new PIN from being issued after a session that ended because sharing
            // was cancelled.
            ct.ThrowIfCancellationRequested();
        }
    }

    // ----- wysyłanie plików do technika -----

    private async void Plik_Click(object? sender, EventArgs e)
    {
        // Captures the channel at click time; with no active session the click does nothing.
        if (_kanalHosta is not { } kanal) return;
        using var okno = new OpenFileDialog { Title = "Wybierz plik do wysłania", Multiselect = true };
        if (okno.ShowDialog(this) != DialogResult.OK) return;

        // Files go one at a time, and the first failure stops the rest and shows the error.
        foreach (var plik in okno.FileNames)
        {
            try
            {
                _lblStanHosta.Text = "Wysyłanie: " + Path.GetFileName(plik) + "…";
                // Resumes on the window's thread, so the label is set directly.
                await Task.Run(() => NadawcaPlikow.WyslijAsync(kanal, plik)).ConfigureAwait(true);
                _lblStanHosta.Text = "Wysłano: " + Path.GetFileName(plik);
            }
            catch (Exception ex)
            {
                _lblStanHosta.Text = "Nie udało się wysłać pliku: " + ex.Message;
                return;
            }
        }
    }

    // ----- łączenie z użytkownikiem (technik) -----

    private async void Polacz_Click(object? sender, EventArgs e)
    {
        var pin = _txtPin.Text.Trim();
        // Requires exactly four ASCII digits after trimming; IsAsciiDigit rejects other Unicode
        // digits.
        if (pin.Length != 4 || !pin.All(char.IsAsciiDigit))
        {
            _lblStanTechnika.Text = "PIN to 4 cyfry.";
            return;
        }
        if (!ZapiszSerwer()) return;

        _btnPolacz.Enabled = false;
        try
        {
            // The progress callback runs on the background task and is marshalled through Ui.
            var kanal = await Task.Run(() => Technik.PolaczAsync(
                _ustawienia, pin, NazwaUzytkownika,
                tekst => Ui(() => _lblStanTechnika.Text = tekst))).ConfigureAwait(true);

            _txtPin.Clear();
            _lblStanTechnika.Text = kanal.PrzezSerwer ? "Połączono przez serwer." : "Połączono bezpośrednio.";
            // Shown non-modally, so the main window stays usable and further sessions can be
            // opened.
            var okno = new OknoZdalne(kanal);
            okno.Show();
        }
        catch (Exception ex)
        {
            // Posting through Ui queues the error text after any progress texts already posted, so
            // a late progress message cannot overwrite it.
            Ui(() => _lblStanTechnika.Text = ex.Message);
        }
        finally
        {
            _btnPolacz.Enabled = true;
        }
    }

    /// <summary>
    /// Cancels the host loop so sharing ends; the form does not wait for it to finish.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _ctsHosta?.Cancel();
        base.OnFormClosing(e);
    }
}
