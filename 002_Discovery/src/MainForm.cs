/*
 * Shows a server's web page in a WebView2 control, switching between that page and a waiting panel
 * with a message and one action button depending on whether the current address answers. A
 * three-second timer calls OnProvjeri, which sends a GET to _adresa and then either navigates the
 * browser or shows the waiting panel; NavigationCompleted decides what finally stays visible. The
 * drop-down always lists the local entry first and adds servers reported by NetworkScanner, whose
 * callbacks reach the UI thread through OnIspisi; choosing an entry changes _adresa and starts a
 * new check. On load the saved window bounds are applied and the browser is initialised before any
 * check; on closing the bounds are written back and the scan and timer are stopped. When
 * LaunchOptions.Snimak is set, the first successful navigation triggers a PNG capture, after which
 * the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;

namespace Discovery;

/// <summary>
/// Prozor u programu: pokazuje web stranicu play servera unutar programa (ugrađen web preglednik).
/// Lista na vrhu nabraja sve play servere pronađene u mreži, tako da se između njih lako prelazi;
/// moguće je i ponovo pretražiti mrežu.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Port builds the local address and is one of the scanned ports; a non-null Snimak turns on
    /// capture-and-close mode.
    /// </summary>
    private readonly LaunchOptions _opcije;
    /// <summary>
    /// Address that checks and navigation currently target; it starts as the local address and
    /// changes only in OnPromijeniListu.
    /// </summary>
    private string _adresa;
    /// <summary>
    /// Built from a prefix, the port and a suffix; compared with _adresa to choose between the
    /// local and the remote wording of the unreachable message.
    /// </summary>
    private readonly string _lokalnaAdresa;

    // Traka na vrhu: lista pronađenih play servera i dugme za ponovno pretraživanje mreže.
    private readonly ComboBox _lista;
    private readonly Button _btnSken;
    private readonly Label _lblSken;
    /// <summary>
    /// Source of the most recent scan; each new scan replaces it, so an older run can tell by
    /// reference comparison that it was superseded.
    /// </summary>
    private CancellationTokenSource? _skenOtkazi;
    /// <summary>
    /// Istinito dok program sam mijenja listu, pa SelectedIndexChanged ne pokreće prebacivanje.
    /// </summary>
    private bool _bezPromjeneIzbora;

    /// <summary>
    /// Bounds file under roaming application data; the same subfolder name is used under local
    /// application data for the browser's data folder.
    /// </summary>
    private static readonly string FajlProzora = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.GetString17(),
        StringTable.GetString18());

    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web;

    /// <summary>
    /// Shown instead of the browser whenever the page is not open: a centred message above a bottom
    /// strip holding the single action button.
    /// </summary>
    private readonly Panel _cekanje;
    private readonly Label _lblPoruka;
    private readonly Button _btnAkcija;

    private readonly System.Windows.Forms.Timer _provjera;
    private readonly HttpClient _http;
    /// <summary>
    /// Set only once the browser core is ready; until then OnProvjeri returns at once, and list
    /// changes only record the new address.
    /// </summary>
    private bool _webSpreman;
    /// <summary>
    /// True from a successful navigation until a failed navigation, a list switch or two failed
    /// checks in a row.
    /// </summary>
    private bool _stranicaOtvorena;
    /// <summary>
    /// Counts consecutive failed checks while the page is open; any success or a switch resets it.
    /// </summary>
    private int _neuspjeha;
    /// <summary>
    /// Prevents overlapping checks from the timer, the action button and list switches.
    /// </summary>
    private bool _provjeraUToku;
    /// <summary>
    /// Makes the screenshot happen once, even when later navigations succeed.
    /// </summary>
    private bool _snimakUradjen;
    /// <summary>
    /// Non-null only when the browser runtime was not found; the action button then opens this
    /// address instead of checking the server.
    /// </summary>
    private string? _preuzmiAdresa;

    public MainForm(LaunchOptions opcije)
    {
        // The two-second timeout is shorter than the three-second timer interval, so a hung server
        // counts as a failure before the next tick.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        _opcije = opcije;
        _lokalnaAdresa = StringTable.GetString0() + opcije.Port + StringTable.GetString1();
        _adresa = _lokalnaAdresa;

        Text = StringTable.GetString2();
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 760);
        MinimumSize = new Size(480, 400);
        BackColor = Color.FromArgb(18, 24, 38);

        _web = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            Visible = false,
            DefaultBackgroundColor = Color.FromArgb(18, 24, 38)
        };

        _cekanje = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
        _lblPoruka = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.Gainsboro,
            Font = new Font(StringTable.GetString3(), 12f),
            Padding = new Padding(30)
        };
        _btnAkcija = new Button
        {
            Text = StringTable.GetString4(),
            Width = 220,
            Height = 36,
            Anchor = AnchorStyles.None,
            Font = new Font(StringTable.GetString3(), 10f),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(38, 99, 74),
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        _btnAkcija.FlatAppearance.BorderColor = Color.FromArgb(52, 211, 153);
        _btnAkcija.Click += delegate(object? s, EventArgs e)
        {
            OnClickedServer();
        };

        var donji = new Panel { Dock = DockStyle.Bottom, Height = 80 };
        donji.Controls.Add(_btnAkcija);
        // Keeps the button horizontally centred, 10 pixels below the top of its strip; a strip
        // 1100 wide gives X = (1100 - 220) / 2 = 440.
        donji.Resize += (object? s, EventArgs e) =>
        {
            _btnAkcija.Location = new Point((donji.Width - _btnAkcija.Width) / 2, 10);
        };

        // The label is added before the bottom strip, so the strip docks to the bottom first and
        // the label fills the space above it.
        _cekanje.Controls.Add(_lblPoruka);
        _cekanje.Controls.Add(donji);

        // Traka na vrhu: lista pronađenih play servera i dugme za ponovno pretraživanje mreže.
        var traka = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(26, 34, 52), Padding = new Padding(8, 6, 8, 6) };
        var logotip = new PictureBox
        {
            Size = new Size(28, 28),
            Location = new Point(10, 4),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        // The logo comes from an embedded resource; if that stream is missing, the picture box
        // stays empty and no error is raised.
        using (var niz = typeof(MainForm).Assembly.GetManifestResourceStream(StringTable.GetString5()))
        {
            if (niz != null)
            {
                // A copy, since a bitmap needs its source stream for as long as it lives.
                using (var izvorna = new System.Drawing.Bitmap(niz)) logotip.Image = new System.Drawing.Bitmap(izvorna);
            }
        }
        var oznaka = new Label
        {
            Text = StringTable.GetString6(),
            ForeColor = Color.Gainsboro,
            Font = new Font(StringTable.GetString3(), 10f),
            AutoSize = true,
            Location = new Point(46, 10),
        };
        _lista = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font(StringTable.GetString3(), 10f),
            Location = new Point(102, 7),
            Width = 520,
        };
        _btnSken = new Button
        {
            Text = StringTable.GetString7(),
            Width = 140,
            Height = 28,
            Font = new Font(StringTable.GetString3(), 9.5f),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(38, 99, 74),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
        };
        _btnSken.FlatAppearance.BorderColor = Color.FromArgb(52, 211, 153);
        _btnSken.Click += this.OnClickedSken;
        _lblSken = new Label
        {
            ForeColor = Color.FromArgb(160, 170, 190),
            Font = new Font(StringTable.GetString3(), 9f),
            AutoSize = true,
        };
        traka.Controls.AddRange(new Control[] { logotip, oznaka, _lista, _lblSken, _btnSken });
        // Lays the strip out from its right edge: button, then status label, then the list takes
        // the rest. With a strip 1100 wide and a 100-pixel label, the button goes to X 950, the
        // label to 838, and the list gets 838 - 102 - 12 = 724 pixels, never less than 160.
        Action raspored = () =>
        {
            _btnSken.Location = new Point(traka.Width - _btnSken.Width - 10, 6);
            _lblSken.Location = new Point(Math.Max(0, _btnSken.Left - _lblSken.Width - 12), 12);
            _lista.Width = Math.Max(160, _lblSken.Left - _lista.Left - 12);
        };
        traka.Resize += delegate{
            raspored();
        };
        // The label sizes itself to its text, so each new status message can change its width and
        // has to move the list's edge; posted, because Mono puts the label back at its old position
        // after this event.
        _lblSken.SizeChanged += delegate{
            OnIspisi(raspored);
        };
        // Runs once now, because the strip has not been resized yet.
        raspored();

        // Uvijek ostaje ovaj playback, na vrhu spiska; ostali se pune skeniranjem mreže.
        _bezPromjeneIzbora = true;
        // SortirajListu always keeps this entry at index 0, and DodajNalaz rejects any found
        // server with the same Adresa string.
        _lista.Items.Add(new Device { Adresa = _lokalnaAdresa, DisplayName = StringTable.GetString8() + opcije.Port + StringTable.GetString9() });
        _lista.SelectedIndex = 0;
        _bezPromjeneIzbora = false;
        // The handler is attached only after the initial selection, so setting index 0 can't
        // trigger a switch.
        _lista.SelectedIndexChanged += this.OnListaSelectedIndexChanged;

        // The strip is added last, so it docks to the top first; the browser and the waiting panel
        // both fill the area below it, and OnPostaviCekanje and OnNavigationCompleted keep only
        // one of them visible.
        Controls.Add(_web);
        Controls.Add(_cekanje);
        Controls.Add(traka);

        // Started in OnLoad, and only after browser initialisation has been awaited.
        _provjera = new System.Windows.Forms.Timer { Interval = 3000 };
        _provjera.Tick += this.OnTickProvjera;

        Load += this.OnLoad;
        FormClosing += this.OnClosing;
        FormClosed += this.OnFormClosed;
    }

    /// <summary>
    /// Prelazi na drugi pronađeni play server: naslov prozora i adresa stranice i provjere prate izabrani server,
    /// a njegova stranica se otvara čim je provjera potvrdi.
    /// </summary>
    private void OnPromijeniListu(Device nalaz)
    {
        // Choosing the entry that is already active does nothing, so selections that don't change
        // the server cause no reload.
        if (nalaz.Adresa == _adresa)
        {
            return;
        }
        _adresa = nalaz.Adresa;
        // Clearing the flag makes the next successful check navigate to the new address instead of
        // leaving the old page on screen.
        _stranicaOtvorena = false;
        _neuspjeha = 0;
        Text = StringTable.GetString2();
        // Before the browser is ready only the address is stored, and the first check in OnLoad
        // goes straight to the chosen server.
        if (_webSpreman)
        {
            OnPostaviCekanje(StringTable.GetString10() + nalaz.DisplayName + StringTable.GetString11(), null);
            // Not awaited; if a check is already running, this call returns at once and the next
            // tick uses the new address.
            OnProvjeri();
        }
    }

    private void OnListaSelectedIndexChanged(object? s, EventArgs g)
    {
        if (!_bezPromjeneIzbora)
        {
            if (_lista.SelectedItem is Device nalaz)
            {
                OnPromijeniListu(nalaz);
            }
        }
    }

    /// <summary>
    /// Pokreće skeniranje mreže ručno (dugme za skeniranje).
    /// </summary>
    private void OnClickedSken(object? s, EventArgs g) { this.OnPokreniSken(); }

    /// <summary>
    /// Pokreće novo skeniranje mreže na portu ovog playbacka i na portu 8090. Pronađeni se dodaju čim stignu,
    /// a prikazuje se koliki dio je obrađen; na kraju se lista sortira po adresi.
    /// </summary>
    private async Task OnPokreniSken()
    {
        // Cancels any earlier scan before the new one starts.
        _skenOtkazi?.Cancel();
        CancellationTokenSource izvor = new CancellationTokenSource();
        _skenOtkazi = izvor;
        CancellationToken otkazi = izvor.Token;
        _btnSken.Enabled = false;
        _lblSken.Text = StringTable.GetString50();
        int nadjeno = 0;
        try
        {
            // Each reported device is posted to the UI thread. nadjeno rises only when DodajNalaz
            // really adds the device, so duplicates and the local address don't count. Because
            // nadjeno is read and changed only inside posted actions, every update happens on the
            // UI thread.
            Action<Device> prijaviNalaz = delegate(Device u)
            {
                OnIspisi(delegate{
                    if (DodajNalaz(u))
                    {
                        nadjeno++;
                    }
                    _lblSken.Text = StringTable.GetString40() + nadjeno;
                });
            };
            // The percentage uses integer division: 37 of 254 gives 3700 / 254 = 14. A total of 0
            // is treated as 1 to avoid dividing by zero.
            Action<int, int> napredovanje = delegate(int obradjeno, int ukupno)
            {
                OnIspisi(delegate{
                    int posto = obradjeno * 100 / Math.Max(1, ukupno);
                    _lblSken.Text = StringTable.GetString41() + posto + StringTable.GetString42() + nadjeno;
                });
            };
            // This instance's port and port 8090 are scanned in the same run.
            await NetworkScanner.ScanPortsAsync(
            [
                _opcije.Port,
                8090
            ], prijaviNalaz, napredovanje, otkazi);
            // A cancelled scan that ends without throwing skips both the sort and the final
            // summary.
            if (!otkazi.IsCancellationRequested)
            {
                OnIspisi(delegate{
                    SortirajListu();
                    _lblSken.Text = nadjeno == 0 ? StringTable.GetString39() : StringTable.GetString38() + nadjeno;
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure replaces the status text with the exception message; devices that
            // were already added stay in the list.
            OnIspisi(delegate{
                _lblSken.Text = StringTable.GetString43() + ex.Message;
            });
        }
        finally
        {
            // Only the latest scan re-enables the button, so a superseded run can't unlock it
            // while a newer one is still going.
            if (ReferenceEquals(_skenOtkazi, izvor))
            {
                OnIspisi(delegate{
                    _btnSken.Enabled = true;
                });
            }
        }
    }

    /// <summary>
    /// Izvršava akciju na niti prozora, ako prozor još postoji.
    /// </summary>
    private void OnIspisi(Action akcija)
    {
        // Posting needs a window handle, so the action is dropped before the handle exists or
        // after disposal.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            // BeginInvoke queues the action and returns without waiting, so scan callbacks never
            // block on the UI. If the handle disappears between the check and the call, the
            // InvalidOperationException is swallowed and the action is lost.
            BeginInvoke(akcija);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Dodaje pronađeni play server u listu ako već nije u njoj.</summary>
    private bool DodajNalaz(Device nalaz)
    {
        // Compares by the exact Adresa string in a linear pass; the cast holds because only Device
        // objects are ever added to the list.
        foreach (object stavka in _lista.Items)
        {
            if (((Device)stavka).Adresa == nalaz.Adresa)
            {
                return false;
            }
        }
        // The flag is set around Add so that any selection event it raises is ignored.
        _bezPromjeneIzbora = true;
        try
        {
            _lista.Items.Add(nalaz);
        }
        finally
        {
            _bezPromjeneIzbora = false;
        }
        return true;
    }

    /// <summary>
    /// Raspoređuje pronađene play servere po IP adresi: ovaj playback ostaje prvi, a tekući izbor se zadržava.</summary>
    private void SortirajListu()
    {
        // The selection is kept by reference; the same object is added back below, so reselecting
        // it keeps the current server without a switch.
        Device? izabran = _lista.SelectedItem as Device;
        // Sorts every entry after index 0 by a key built from IpText. Each dot-separated part is
        // parsed as an integer and reformatted with a single format string, the parts are joined
        // again, and the keys are compared ordinally.
        List<Device> ostali = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Cast<Device>(_lista.Items).Skip(1), delegate(Device u)
        {
            return u.IpText.Split('.').Select((string d) => int.Parse(d).ToString(StringTable.GetString36())).Aggregate<string>((string x, string y) => x + StringTable.GetString37() + y);
        }, System.StringComparer.Ordinal));
        Device playback = (Device)_lista.Items[0];
        _bezPromjeneIzbora = true;
        try
        {
            // BeginUpdate and EndUpdate stop the list repainting for each item during the rebuild;
            // Clear drops the selection, and the flag keeps that from triggering a switch.
            _lista.BeginUpdate();
            _lista.Items.Clear();
            _lista.Items.Add(playback);
            _lista.Items.AddRange(System.Linq.Enumerable.ToArray<object>(System.Linq.Enumerable.Cast<object>(ostali)));
            // Falls back to the local entry when nothing was selected.
            _lista.SelectedItem = izabran ?? playback;
            _lista.EndUpdate();
        }
        finally
        {
            _bezPromjeneIzbora = false;
        }
    }

    /// <summary>
    /// Pokreće ugrađeni web preglednik. Ako preglednik nije instaliran, nudi se njegovo preuzimanje.
    /// </summary>
    private async Task PokreniWeb()
    {
        // A waiting message with no button is shown while the browser starts.
        OnPostaviCekanje(StringTable.GetString44(), null);
        try
        {
            // The browser's user data goes to its own folder under local application data.
            string direktorij = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString17(), StringTable.GetString45());
            // A null browser folder means the installed WebView2 runtime is used; if none is
            // installed, WebView2RuntimeNotFoundException is raised.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment okruzenje = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, direktorij);
            await _web.EnsureCoreWebView2Async(okruzenje);
            Microsoft.Web.WebView2.Core.CoreWebView2Settings podesavanja = _web.CoreWebView2.Settings;
            podesavanja.AreDevToolsEnabled = false;
            podesavanja.IsStatusBarEnabled = false;
            podesavanja.IsZoomControlEnabled = true;
            podesavanja.IsPasswordAutosaveEnabled = false;
            podesavanja.IsGeneralAutofillEnabled = false;
            // The handlers are attached only after initialisation, because CoreWebView2 is null
            // before then.
            _web.CoreWebView2.NavigationCompleted += this.OnNavigationCompleted;
            _web.CoreWebView2.DocumentTitleChanged += this.OnDocumentTitleChanged;
            // Set last, so checks start only once the browser is fully configured.
            _webSpreman = true;
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            // Storing a download address changes the action button from checking the server to
            // opening that address.
            _preuzmiAdresa = StringTable.GetString46();
            OnPostaviCekanje(StringTable.GetString47(), StringTable.GetString48());
            _provjera.Stop();
        }
        catch (Exception ex)
        {
            // Any other start failure shows the exception message, with the same button text as
            // the unreachable message.
            OnPostaviCekanje(StringTable.GetString49() + ex.Message, StringTable.GetString4());
        }
    }

    // Dok je stranica otvorena, naslov prozora prati naslov stranice.
    private void OnDocumentTitleChanged(object? o, object g)
    {
        // Blank titles are ignored, so the window keeps its previous caption.
        if (_stranicaOtvorena && !string.IsNullOrWhiteSpace(_web.CoreWebView2.DocumentTitle))
        {
            Text = _web.CoreWebView2.DocumentTitle;
        }
    }

    private void OnNavigationCompleted(object? s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs g)
    {
        // A successful navigation shows the browser and resets the failure counter, so an open
        // page starts with a clean count.
        if (g.IsSuccess)
        {
            _neuspjeha = 0;
            _stranicaOtvorena = true;
            _cekanje.Visible = false;
            _web.Visible = true;
            // In screenshot mode the first successful navigation starts the capture; it is not
            // awaited, so this handler returns immediately.
            if (_opcije.Snimak != null && !_snimakUradjen)
            {
                _snimakUradjen = true;
                OnSnimak();
            }
        }
        else
        {
            // A failed navigation shows the unreachable message at once, without the two-failure
            // tolerance that checks use.
            _stranicaOtvorena = false;
            OnPostaviParametre();
        }
    }

    /// <summary>
    /// Nakon kratke pauze snima prikaz stranice kao PNG u fajl _opcije.Snimak i zatvara prozor.
    /// </summary>
    private async Task OnSnimak()
    {
        // The pause gives the page time to render before the capture.
        await Task.Delay(1500);
        try
        {
            // File.Create overwrites an existing file. Any failure of the write or the capture is
            // ignored, and the window closes anyway.
            using (FileStream izlaz = File.Create(_opcije.Snimak!))
            {
                await _web.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, izlaz);
            }
        }
        catch
        {
        }
        // Closing runs OnClosing and OnFormClosed, so capture mode also saves the bounds and stops
        // the timer.
        Close();
    }

    private void OnPostaviParametre()
    {
        // Resets the caption, which may still show the page title.
        Text = StringTable.GetString2();
        // Local and remote targets share the same message but end with different suffix text; the
        // button starts a new check, because _preuzmiAdresa is null on this path.
        if (_adresa == _lokalnaAdresa)
        {
            OnPostaviCekanje(StringTable.GetString12() + _adresa + StringTable.GetString13(), StringTable.GetString4());
        }
        else
        {
            OnPostaviCekanje(StringTable.GetString12() + _adresa + StringTable.GetString14(), StringTable.GetString4());
        }
    }

    private void OnPostaviCekanje(string poruka, string? tekstDugmeta)
    {
        _lblPoruka.Text = poruka;
        // A null button text hides the button entirely; showing the panel always hides the
        // browser.
        _btnAkcija.Visible = tekstDugmeta != null;
        if (tekstDugmeta != null)
        {
            _btnAkcija.Text = tekstDugmeta;
        }
        _web.Visible = false;
        _cekanje.Visible = true;
    }

    /// <summary>
    /// Dugme ispod poruke: otvara stranicu za preuzimanje preglednika ako on nedostaje, ponovo pokreće preglednik koji se nije pokrenuo, a inače ponovo provjerava server.
    /// </summary>
    private void OnClickedServer()
    {
        if (_preuzmiAdresa != null)
        {
            try
            {
                // With UseShellExecute the system opens the address with its default handler; any
                // failure is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_preuzmiAdresa)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
        else if (!_webSpreman)
        {
            // A browser that failed to start is started again; the timer's checks then open the page.
            _ = PokreniWeb();
        }
        else
        {
            // Not awaited; the call is ignored if a check is already running.
            OnProvjeri();
        }
    }

    /// <summary>
    /// Periodična provjera da li server odgovara: dok ne odgovara, prikazuje se poruka, a kad odgovori, stranica
    /// se otvara. Dok traje jedna provjera, druga se ne pokreće; za dostupnost se gleda samo HTTP kod odgovora,
    /// bez provjere sadržaja.
    /// </summary>
    private async Task OnProvjeri()
    {
        if (_provjeraUToku || !_webSpreman || IsDisposed)
        {
            return;
        }
        _provjeraUToku = true;
        try
        {
            bool odgovara;
            try
            {
                // ResponseHeadersRead completes as soon as the headers arrive, so the body is
                // never downloaded; the response is disposed right after its status code is read.
                using (HttpResponseMessage response = await _http.GetAsync(_adresa, HttpCompletionOption.ResponseHeadersRead))
                {
                    odgovara = response.IsSuccessStatusCode;
                }
            }
            catch
            {
                // Timeouts, refused connections and any other exception all count as a failed
                // check.
                odgovara = false;
            }
            if (odgovara)
            {
                _neuspjeha = 0;
                // While the page is open, a success changes nothing, so the page isn't reloaded
                // every three seconds; otherwise navigation starts and NavigationCompleted decides
                // what is shown.
                if (!_stranicaOtvorena)
                {
                    _web.CoreWebView2.Navigate(_adresa);
                }
            }
            else
            {
                // Jedan slučajan neuspjeh između dobrih odgovora preskače se, a nakon uzastopnih se prikazuje
                // poruka o nedostupnom serveru.
                if (_stranicaOtvorena)
                {
                    // With the page open, a first failure sets the count to 1 and changes nothing.
                    // A second failure on the next tick reaches 2, closes the page and shows the
                    // message. A success in between resets the count to 0.
                    _neuspjeha++;
                    if (_neuspjeha >= 2)
                    {
                        _stranicaOtvorena = false;
                        OnPostaviParametre();
                    }
                }
                else
                {
                    // When the page is not open, every failure refreshes the message immediately.
                    OnPostaviParametre();
                }
            }
        }
        finally
        {
            // Cleared in finally, so an exception can't block every later check.
            _provjeraUToku = false;
        }
    }

    private async void OnTickProvjera(object? s, EventArgs g)
    {
        // Awaiting here means OnProvjeri's own guard, not the timer, decides whether a check
        // overlaps another.
        await OnProvjeri();
    }

    private async void OnLoad(object? s, EventArgs g)
    {
        // The bounds are applied before the window is first shown.
        UcitajPolozaj();
        // Awaited because checks do nothing until _webSpreman is set.
        await PokreniWeb();
        _provjera.Start();
        // The first check runs immediately instead of waiting three seconds for the first tick.
        await OnProvjeri();
        // Screenshot mode skips the network scan, because the window closes after the capture.
        if (_opcije.Snimak == null)
        {
            _ = OnPokreniSken();
        }
    }

    /// <summary>
    /// Vraća sačuvani položaj i veličinu prozora, ako se nalazi na nekom od ekrana.
    /// </summary>
    private void UcitajPolozaj()
    {
        try
        {
            if (!System.IO.File.Exists(FajlProzora))
            {
                return;
            }
            // Expects at least four integer fields (X, Y, width, height) plus an optional fifth
            // flag; a missing or unparsable field throws, and the catch leaves the centred
            // default.
            string[] polja = System.IO.File.ReadAllText(FajlProzora).Split(';');
            Rectangle pravougaonik = new Rectangle(int.Parse(polja[0]), int.Parse(polja[1]), int.Parse(polja[2]), int.Parse(polja[3]));
            // The saved bounds are used only if they overlap the working area of a current screen,
            // so a window last placed on a disconnected monitor opens centred instead.
            if (System.Linq.Enumerable.Any(System.Windows.Forms.Screen.AllScreens, (System.Windows.Forms.Screen ekran) =>
            {
                return ekran.WorkingArea.IntersectsWith(pravougaonik);
            }))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = pravougaonik;
                // The maximised state is set after Bounds, so the saved rectangle becomes the size
                // the window restores to.
                if (polja.Length > 4 && polja[4] == StringTable.GetString15())
                {
                    WindowState = FormWindowState.Maximized;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Snima položaj prozora pri zatvaranju - ako prozor nije u normalnom stanju, snima dimenzije prije promjene.
    /// </summary>
    private void SacuvajPolozaj()
    {
        try
        {
            // When the window isn't in the normal state, RestoreBounds supplies the normal-state
            // rectangle, so the saved size is never the maximised one.
            Rectangle pravougaonik = ((base.WindowState == FormWindowState.Normal) ? base.Bounds : base.RestoreBounds);
            Directory.CreateDirectory(Path.GetDirectoryName(FajlProzora)!);
            string razdvajac = StringTable.GetString16();
            // Fields are written in the order UcitajPolozaj reads them; the fifth is 1 when
            // maximised and 0 otherwise.
            File.WriteAllText(FajlProzora, $"{pravougaonik.X}{razdvajac}{pravougaonik.Y}{razdvajac}{pravougaonik.Width}{razdvajac}{pravougaonik.Height}{razdvajac}{((base.WindowState == FormWindowState.Maximized) ? 1 : 0)}");
        }
        catch
        {
        }
    }

    private void OnClosing(object? s, FormClosingEventArgs g)
    {
        // Saved during FormClosing, while the window still has its handle and valid bounds.
        SacuvajPolozaj();
    }

    private void OnFormClosed(object? s, FormClosedEventArgs g)
    {
        // Cancelling stops the scan; callbacks that still arrive are dropped by OnIspisi once the
        // form is disposed.
        _skenOtkazi?.Cancel();
        _provjera.Stop();
        // The client is disposed after the timer stops, so no new tick can start a request with
        // it.
        _http.Dispose();
    }
}
