/*
 * Ranks spy candidates, meaning the numbers 1 to 90 and, when the checkbox is ticked, the number
 * families, by how often their back-tested forecasts score at least an ambata, and shows the
 * forecasts of the selected candidate with a betting simulation. CalcolaClassificaAsync reads
 * every control on the UI thread, runs AnalisiSpia.Calcola once per candidate on a worker task,
 * and stores the resulting rows together with a parameter factory. MostraClassifica filters and
 * sorts those stored rows. Selecting a row makes MostraSpiaSelezionata rerun the analysis for that
 * one candidate and pass the result to MostraRisultato and MostraPrevisioni. Changing the minimum,
 * the last-cases count or the stakes reuses the stored rows, the factory or the last result
 * instead of recomputing the whole ranking. Inputs are bound to ImpostazioniModulo and restored on
 * Load, saved on close, and either grid can be printed to PDF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SuperSpia.Analisi;
using SuperSpia.Data;
using SuperSpia.Model;

namespace SuperSpia.UI;

/// <summary>
/// Risposta alla domanda «qual è il numero migliore come spia?»: si provano come spia i numeri da 1
/// a 90 (e, se richiesto, le famiglie di numeri) e si ordina il risultato per copertura (quota di
/// previsioni concluse con almeno un'ambata) e poi per numero di previsioni.
/// </summary>
public sealed class RicercaSpiaOttimaleForm : Form
{
    private readonly ArchivioService _servizio;
    /// <summary>
    /// Italian culture used for month names and for all number formatting, so decimals print with a
    /// comma, e.g. 7.5 becomes "7,5".
    /// </summary>
    private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");
    /// <summary>
    /// Row backgrounds in the forecast grid, picked by the best hit of each forecast: terno is the
    /// strongest green, then ambo, then ambata.
    /// </summary>
    private static readonly Color ColoreTerno = Color.FromArgb(150, 220, 160);
    private static readonly Color ColoreAmbo = Color.FromArgb(200, 238, 205);
    private static readonly Color ColoreAmbata = Color.FromArgb(236, 248, 238);

    private readonly DateTimePicker _dtpDal = new() { Format = DateTimePickerFormat.Short, Width = 105 },
                                    _dtpAl = new() { Format = DateTimePickerFormat.Short, Width = 105 };
    private readonly Label _lblIntervallo = new() { AutoSize = true };
    private readonly CheckedListBox _lstRuoteSpia = new(), _lstRuoteGioco = new();
    /// <summary>
    /// Colpi ranges over 1..500 with 13 as default; UltimiCasi uses 0 to mean every occurrence of
    /// the spy, as the label next to it says.
    /// </summary>
    private readonly NumericUpDown _nudColpi = new()
        { Minimum = 1, Maximum = 500, Value = 13, Width = 60 },
        _nudUltimiCasi = new() { Minimum = 0, Maximum = 5000, Value = 0, Width = 60 },
        _nudPuntataAmbata = CreaPuntata(1.00m),
        _nudPuntataAmbo = CreaPuntata(0.80m),
        _nudPuntataTerno = CreaPuntata(0.20m);

    /// <summary>
    /// Builds a stake field with two decimals in 0.05 steps between 0 and 1000; each of the three
    /// stakes starts from its own default.
    /// </summary>
    private static NumericUpDown CreaPuntata(decimal valore) => new()
    {
        DecimalPlaces = 2,
        Increment = 0.05m,
        Minimum = 0,
        Maximum = 1000,
        Value = valore,
        Width = 64,
        TextAlign = HorizontalAlignment.Right,
    };
    private readonly Button _btnCalcola = new() { Text = "Calcola classifica", Size = new Size(130, 32) };
    private readonly ComboBox _cmbNumeriPrevisione = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 },
                              _cmbMese = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 },
                              _cmbEstrazioneMese = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, MaxDropDownItems = 21 };
    private readonly PosizioniSpiaControl _posizioni = new(39);

    private readonly Label _lblRiepilogo = new(), _lblPrevisioni = new(), _lblClassifica = new();
    private readonly DataGridView _gridPrevisioni = new(), _gridClassifica = new();
    private readonly Button _btnEsportaPdf = new() { Text = "Esporta PDF...", Dock = DockStyle.Top, Height = 32, Enabled = false },
                            _btnEsportaClassifica = new() { Text = "Esporta PDF...", Dock = DockStyle.Top, Height = 32, Enabled = false };
    private readonly NumericUpDown _nudMinimoPrevisioni = new()
    {
        Minimum = 0,
        Maximum = 5000,
        Value = 30,
        Width = 60,
    };
    private readonly CheckBox _chkFamiglie = new()
    {
        Text = $"Prova anche le {FamiglieNumeri.Tutte.Count} famiglie di numeri",
        AutoSize = true,
    };
    private readonly NumericUpDown _nudMinimeFamiglie = new()
    {
        Minimum = 1,
        Maximum = 5,
        Value = 2,
        Width = 42,
        TextAlign = HorizontalAlignment.Center,
        Enabled = false,
    };
    /// <summary>
    /// The position and size set here are overwritten in CreaParametri, which moves the label into
    /// the Classifica group at 12,55 and resizes it to 296x110.
    /// </summary>
    private readonly Label _lblNotaMinimo = new() { AutoSize = false, Size = new Size(360, 30), Left = 196, Top = 147 };

    /// <summary>
    /// Result currently shown in the forecast grid; kept so a stake change can redraw the grid and
    /// simulation without running the analysis again, and cleared when the ranking is empty.
    /// </summary>
    private RisultatoSpia? _ultimoRisultato;
    private readonly ImpostazioniModulo _impostazioni = new("RicercaSpiaOttimale");

    /// <summary>
    /// Parametri per ciascun candidato spia, salvati dopo il calcolo della classifica: permettono di
    /// ricalcolare il dettaglio di una spia selezionata senza dover premere di nuovo «Calcola classifica».
    /// </summary>
    private Func<int, int, ParametriSpia>? _parametriClassifica;
    /// <summary>
    /// Snapshot of the last completed ranking: the unfiltered rows plus the family settings it was
    /// computed with, so the label always describes the ranking on screen even if the checkbox or
    /// family minimum has since been changed.
    /// </summary>
    private List<RigaClassifica>? _ultimaClassifica;
    private bool _classificaConFamiglie;
    private int _minimeFamiglieClassifica;

    public RicercaSpiaOttimaleForm(ArchivioService servizio)
    {
        _servizio = servizio;
        // The font is set before the grids are prepared because PreparaGriglia and the column
        // styles derive their fonts from Font.FontFamily.
        Font = new Font("Segoe UI", 9F);
        Text = "Ricerca spia ottimale";
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // senza icona la schermata resta comunque utilizzabile
        }
        ClientSize = new Size(1400, 780);
        MinimumSize = new Size(1400, 620);
        StartPosition = FormStartPosition.CenterParent;

        // The parameter panel is built first but added to Controls last, see below.
        var parametri = CreaParametri();

        _lblRiepilogo.Dock = DockStyle.Top;
        _lblRiepilogo.Height = 48;
        _lblRiepilogo.Padding = new Padding(10, 6, 10, 0);
        _lblRiepilogo.Text = "Impostare i parametri e premere «Calcola classifica»: verranno provate come spia tutte le 90 cifre.";

        // Column order matters: MostraPrevisioni creates cells positionally in exactly this order,
        // from spy date to outcome.
        PreparaGriglia(_gridPrevisioni);
        _gridPrevisioni.Columns.Add("dataSpia", "Uscita spia");
        _gridPrevisioni.Columns.Add("spieUscite", "Spie uscite");
        _gridPrevisioni.Columns.Add("previsione", "Previsione");
        _gridPrevisioni.Columns.Add("colpi", "Colpi");
        _gridPrevisioni.Columns.Add("ambate", "Ambate");
        _gridPrevisioni.Columns.Add("ambi", "Ambi");
        _gridPrevisioni.Columns.Add("terni", "Terni");
        _gridPrevisioni.Columns.Add("primaAmbata", "1ª ambata");
        _gridPrevisioni.Columns.Add("primoAmbo", "1° ambo");
        _gridPrevisioni.Columns.Add("primoTerno", "1° terno");
        _gridPrevisioni.Columns.Add("spesa", "Spesa");
        _gridPrevisioni.Columns.Add("vincita", "Vincita");
        _gridPrevisioni.Columns.Add("esito", "Esito");
        _gridPrevisioni.Columns["previsione"].FillWeight = 150;
        _gridPrevisioni.Columns["spieUscite"].FillWeight = 150;
        _gridPrevisioni.Columns["previsione"].DefaultCellStyle.Font =
            new Font(Font.FontFamily, 9F, FontStyle.Bold);
        foreach (var c in new[] { "colpi", "ambate", "ambi", "terni" })
            _gridPrevisioni.Columns[c].FillWeight = 55;
        foreach (var c in new[] { "primaAmbata", "primoAmbo", "primoTerno" })
            _gridPrevisioni.Columns[c].FillWeight = 130;
        // The label is docked Fill and the export panel Right inside the same panel; the Right
        // panel, added later, is docked first and the label takes the remaining width.
        _lblPrevisioni.Dock = DockStyle.Fill;
        _lblPrevisioni.Padding = new Padding(6, 6, 6, 0);
        _lblPrevisioni.Text = "Ad ogni uscita della spia la previsione è formata dai numeri (da 1 a 4) più sortiti entro i colpi successivi "
            + "alle uscite precedenti della spia (solo estrazioni note fino a quel giorno), poi verificati nei colpi successivi.";
        OrdinamentoGriglie.Attiva(_gridPrevisioni);

        var pannelloExport = new Panel { Dock = DockStyle.Right, Width = 150, Padding = new Padding(8, 12, 8, 12) };
        pannelloExport.Controls.Add(_btnEsportaPdf);
        var pannelloPrevisioni = new Panel { Dock = DockStyle.Top, Height = 84 };
        pannelloPrevisioni.Controls.Add(_lblPrevisioni);
        pannelloPrevisioni.Controls.Add(pannelloExport);
        _btnEsportaPdf.Click += async (_, _) => await EsportaPdfAsync();

        // Column order must match the positional CreateCells call in MostraClassifica, where index
        // 8 is "inGioco".
        PreparaGriglia(_gridClassifica);
        _gridClassifica.Columns.Add("pos", "Pos.");
        _gridClassifica.Columns.Add("spia", "Spia");
        _gridClassifica.Columns.Add("uscite", "Uscite");
        _gridClassifica.Columns.Add("concluse", "Previsioni");
        _gridClassifica.Columns.Add("vinte", "Vinte");
        _gridClassifica.Columns.Add("copertura", "Copertura");
        _gridClassifica.Columns.Add("ambo", "% ambo");
        _gridClassifica.Columns.Add("terno", "% terno");
        _gridClassifica.Columns.Add("inGioco", "In gioco");
        _gridClassifica.Columns["spia"].DefaultCellStyle.Font =
            new Font(Font.FontFamily, 9F, FontStyle.Bold);
        _gridClassifica.Columns["copertura"].DefaultCellStyle.Font =
            new Font(Font.FontFamily, 8F, FontStyle.Bold);
        foreach (var c in new[] { "pos", "spia", "uscite", "concluse", "vinte" })
            _gridClassifica.Columns[c].FillWeight = 55;
        _gridClassifica.Columns["inGioco"].FillWeight = 120;
        OrdinamentoGriglie.Attiva(_gridClassifica);
        // Every selection change reruns the single-candidate analysis synchronously, so moving
        // through the ranking recomputes the detail each time.
        _gridClassifica.SelectionChanged += (_, _) => MostraSpiaSelezionata();

        _lblClassifica.Dock = DockStyle.Fill;
        _lblClassifica.Height = 74;
        _lblClassifica.Padding = new Padding(6, 6, 6, 0);
        _lblClassifica.Font = new Font(Font, FontStyle.Bold);
        _lblClassifica.Text = "Classifica delle spie\r\n(copertura = % di previsioni concluse con almeno un'ambata)";
        // Panel1 keeps its width when the window is resized; the ranking sits on the left and the
        // forecast grid on the right.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel1,
        };
        split.Panel1.Controls.Add(_gridClassifica);
        // Pannello a destra: pulsante Esporta PDF allineato in cima, in linea con il titolo.
        var pannelloExportClassifica = new Panel { Dock = DockStyle.Right, Width = 136, Padding = new Padding(4, 12, 8, 12) };
        pannelloExportClassifica.Controls.Add(_btnEsportaClassifica);
        var pannelloClassifica = new Panel { Dock = DockStyle.Top, Height = 84 };
        pannelloClassifica.Controls.Add(_lblClassifica);
        pannelloClassifica.Controls.Add(pannelloExportClassifica);
        split.Panel1.Controls.Add(pannelloClassifica);
        _btnEsportaClassifica.Click += async (_, _) => await EsportaClassificaPdfAsync();
        // Grid (Fill) is added before its Top header panel, so the header is docked first and the
        // grid fills what is left below it.
        split.Panel2.Controls.Add(_gridPrevisioni);
        split.Panel2.Controls.Add(pannelloPrevisioni);

        // WinForms docks controls in reverse z-order, and Controls.Add appends to the back, so the
        // parameters panel ends up at the very top, the summary label under it and the split fills
        // the rest.
        Controls.Add(split);
        Controls.Add(_lblRiepilogo);
        Controls.Add(parametri);

        // Pressing Enter in the form starts the ranking calculation.
        AcceptButton = _btnCalcola;
        _btnCalcola.Click += async (_, _) => await CalcolaClassificaAsync();
        _dtpDal.ValueChanged += (_, _) => AggiornaIntervallo();
        _dtpAl.ValueChanged += (_, _) => AggiornaIntervallo();
        // The form subscribes to the service's event and removes itself on close, otherwise the
        // service would keep a reference to the closed form through the handler.
        _servizio.ArchivioCambiato += OnArchivioCambiato;
        FormClosed += (_, _) => _servizio.ArchivioCambiato -= OnArchivioCambiato;
        // On Load the dates are first set to the whole archive, then the controls are bound, and
        // only then are the saved settings restored, so the restore runs after those defaults.
        Load += (_, _) =>
        {
            try { split.SplitterDistance = 560; }
            catch (InvalidOperationException) { /* finestra troppo piccola per il divisore */ }
            ImpostaIntervalloCompleto();
            CollegaImpostazioni();
            _impostazioni.Ripristina();
        };
        // Salva alla chiusura.
        FormClosed += (_, _) => _impostazioni.Salva();
    }

    /// <summary>Lega all'<see cref="ImpostazioniModulo"/> tutti i controlli di input (nessun calcolo).</summary>
    private void CollegaImpostazioni()
    {
        // The date range binding receives a callback giving the date of the last extraction, or
        // null when the archive is empty.
        _impostazioni.CollegaIntervallo(_dtpDal, _dtpAl,
            () => _servizio.Archivio.Estrazioni.Count > 0
                ? _servizio.Archivio.Estrazioni[^1].Data : null);
        _impostazioni.Collega("RuoteGioco", _lstRuoteGioco);
        _impostazioni.Collega("RuoteSpia", _lstRuoteSpia);
        _impostazioni.Collega("Colpi", _nudColpi);
        _impostazioni.Collega("UltimiCasi", _nudUltimiCasi);
        _impostazioni.Collega("NumeriPrevisione", _cmbNumeriPrevisione);
        _impostazioni.Collega("Mese", _cmbMese);
        _impostazioni.Collega("EstrazioneDelMese", _cmbEstrazioneMese);
        _impostazioni.Collega("Posizioni", _posizioni);
        _impostazioni.Collega("PuntataAmbata", _nudPuntataAmbata);
        _impostazioni.Collega("PuntataAmbo", _nudPuntataAmbo);
        _impostazioni.Collega("PuntataTerno", _nudPuntataTerno);
        _impostazioni.Collega("MinimoPrevisioni", _nudMinimoPrevisioni);
        _impostazioni.Collega("Famiglie", _chkFamiglie);
        _impostazioni.Collega("MinimeFamiglie", _nudMinimeFamiglie);
    }

    /// <summary>
    /// Lays out the five group boxes of the parameters panel at fixed pixel positions inside a
    /// 282-pixel-high top panel and wires the handlers that only refresh, without recomputing the
    /// ranking.
    /// </summary>
    private Control CreaParametri()
    {
        var pannello = new Panel { Dock = DockStyle.Top, Height = 282 };

        var intervallo = Gruppo(pannello, "Intervallo di estrazioni", 8, 4, 515, 76);
        Etichetta(intervallo, "Dal", 12, 27);
        Posiziona(intervallo, _dtpDal, 44, 23);
        Etichetta(intervallo, "al", 158, 27);
        Posiziona(intervallo, _dtpAl, 178, 23);
        var btnTutto = new Button { Text = "Tutto l'archivio", Size = new Size(110, 26) };
        btnTutto.Click += (_, _) => ImpostaIntervalloCompleto();
        Posiziona(intervallo, btnTutto, 294, 22);
        Posiziona(intervallo, _lblIntervallo, 12, 52);

        var previsione = Gruppo(pannello, "Previsione e verifica", 8, 84, 515, 190);
        Etichetta(previsione, "Colpi", 12, 27);
        Posiziona(previsione, _nudColpi, 110, 23);
        Etichetta(previsione, "dopo la spia", 176, 27, grigia: true);
        Etichetta(previsione, "Ultimi casi", 12, 59);
        Posiziona(previsione, _nudUltimiCasi, 110, 55);
        Etichetta(previsione, "(0 = tutti)", 176, 59, grigia: true);
        Etichetta(previsione, "Previsione di", 12, 91);
        _cmbNumeriPrevisione.Items.AddRange(new object[] { "1 numero", "2 numeri", "3 numeri", "4 numeri" });
        // Index 2 is "3 numeri"; CalcolaClassificaAsync turns the index into a count by adding 1.
        _cmbNumeriPrevisione.SelectedIndex = 2;
        Posiziona(previsione, _cmbNumeriPrevisione, 110, 87);
        CreaListaRuote(previsione, "Ruote di gioco", _lstRuoteGioco, 288, 20);
        // Al cambio degli ultimi casi basta aggiornare la tabella (la classifica resta uguale).
        _nudUltimiCasi.ValueChanged += (_, _) => MostraSpiaSelezionata();

        var spiaGroup = Gruppo(pannello, "Spia", 531, 4, 520, 190);
        Posiziona(spiaGroup, new Label
        {
            Text = "La spia non va indicata: si provano i numeri da 1 a 90.",
            AutoSize = false,
            Size = new Size(276, 18),
            ForeColor = SystemColors.GrayText,
        }, 12, 22);
        Posiziona(spiaGroup, _chkFamiglie, 12, 42);
        Etichetta(spiaGroup, "della famiglia ne escono almeno", 30, 68);
        Posiziona(spiaGroup, _nudMinimeFamiglie, 230, 64);
        // The family minimum is only editable while families are included in the search.
        _chkFamiglie.CheckedChanged += (_, _) => _nudMinimeFamiglie.Enabled = _chkFamiglie.Checked;
        var suggerimenti = new ToolTip();
        suggerimenti.SetToolTip(_chkFamiglie,
            "Oltre ai 90 numeri prova come spia gemelli, decine, cadenze, figure, quindicine, pari/dispari e bassi/alti");
        suggerimenti.SetToolTip(_nudMinimeFamiglie,
            "Quanti numeri della famiglia devono uscire sulla stessa ruota spia per considerare l'estrazione");
        Etichetta(spiaGroup, "Mese spia", 12, 95);
        // Index 0 is "Tutti" and index m is month m, so SelectedIndex maps directly to the month
        // number, with 0 meaning no month filter.
        _cmbMese.Items.Add("Tutti");
        for (var m = 1; m <= 12; m++)
            _cmbMese.Items.Add(NomeMese(m));
        _cmbMese.SelectedIndex = 0;
        Posiziona(spiaGroup, _cmbMese, 92, 91);
        Etichetta(spiaGroup, "Estrazione", 12, 127);
        // The combo index is converted back into a value by AnalisiSpia.EstrazioneDelMeseDaVoce in
        // CalcolaClassificaAsync; the label code treats a value of 0 as no filter.
        foreach (var voce in AnalisiSpia.VociEstrazioneDelMese)
            _cmbEstrazioneMese.Items.Add(voce);
        _cmbEstrazioneMese.SelectedIndex = 0;
        new ToolTip().SetToolTip(_cmbEstrazioneMese,
            "Considera solo le uscite della spia nella n-esima estrazione del mese, oppure nell'ultima del mese");
        Posiziona(spiaGroup, _cmbEstrazioneMese, 92, 123);
        Etichetta(spiaGroup, "Posizioni", 12, 159);
        Posiziona(spiaGroup, _posizioni, 92, 155);
        CreaListaRuote(spiaGroup, "Ruote spia", _lstRuoteSpia, 292, 20);

        var simulazione = Gruppo(pannello, "Simulazione di gioco: puntate per colpo (€)", 531, 198, 520, 76);
        Etichetta(simulazione, "ambata", 12, 27);
        Posiziona(simulazione, _nudPuntataAmbata, 62, 23);
        Etichetta(simulazione, "ambo", 142, 27);
        Posiziona(simulazione, _nudPuntataAmbo, 182, 23);
        Etichetta(simulazione, "terno", 260, 27);
        Posiziona(simulazione, _nudPuntataTerno, 300, 23);
        Etichetta(simulazione, "si gioca fino alla prima vincita · vincite nette (ritenuta 8%)", 12, 53, grigia: true);
        // La simulazione di gioco dipende solo dalle puntate: basta aggiornare la tabella.
        foreach (var n in new[] { _nudPuntataAmbata, _nudPuntataAmbo, _nudPuntataTerno })
            n.ValueChanged += (_, _) => { if (_ultimoRisultato is not null) MostraPrevisioni(_ultimoRisultato); };
        var classifica = Gruppo(pannello, "Classifica", 1059, 4, 320, 270);
        Etichetta(classifica, "Minimo previsioni", 12, 27);
        // Al cambio basta riordinare la classifica già calcolata: nessun ricalcolo.
        _nudMinimoPrevisioni.ValueChanged += (_, _) => MostraClassifica();
        Posiziona(classifica, _nudMinimoPrevisioni, 130, 23);
        _lblNotaMinimo.Text = "Previsioni concluse necessarie per entrare in classifica: con pochi casi un buon risultato può essere solo fortuna. "
            + "Alzarlo (50-100) rende la classifica più affidabile; abbassarlo serve per intervalli brevi o un solo mese. "
            + "Effetto immediato, senza ricalcolare.";
        _lblNotaMinimo.ForeColor = SystemColors.GrayText;
        _lblNotaMinimo.Size = new Size(296, 110);
        Posiziona(classifica, _lblNotaMinimo, 12, 55);
        var suggerimentoMinimo = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };
        var testoMinimo = "Numero minimo di previsioni concluse (tutti i colpi trascorsi, o vinte prima) per entrare in classifica.\n\n"
            + "Con pochi casi un risultato può dipendere dal caso: 1 terno su 4 previsioni sembra ottimo ma non è affidabile.\n"
            + "• Valore alto (50-100): classifica più affidabile, meno voci.\n"
            + "• Valore basso (10-20): per intervalli brevi o un solo mese spia, dove i casi sono pochi.\n"
            + "• 0: nessun filtro.\n\n"
            + "Cambiando il valore la classifica si aggiorna subito, senza ricalcolare.";
        suggerimentoMinimo.SetToolTip(_nudMinimoPrevisioni, testoMinimo);
        suggerimentoMinimo.SetToolTip(_lblNotaMinimo, testoMinimo);
        _btnCalcola.Size = new Size(296, 50);
        Posiziona(classifica, _btnCalcola, 12, 206);

        return pannello;
    }

    /// <summary>
    /// Shared grid setup: read-only, no user-added rows, single full-row selection, columns filling
    /// the width, compact 8-point centred text.
    /// </summary>
    private void PreparaGriglia(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.BackgroundColor = SystemColors.Window;
        grid.DefaultCellStyle.Font = new Font(Font.FontFamily, 8F);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, 8F);
        grid.RowTemplate.Height = 21;
        grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Creates a group box at the given bounds and adds it to the parent; the caller fills it.
    /// </summary>
    private static GroupBox Gruppo(Control parent, string titolo, int left, int top, int width, int height)
    {
        var gruppo = new GroupBox { Text = titolo, Left = left, Top = top, Size = new Size(width, height) };
        parent.Controls.Add(gruppo);
        return gruppo;
    }

    /// <summary>
    /// Adds an auto-sized label at the given point, greyed when it is only a hint.
    /// </summary>
    private static Label Etichetta(Control parent, string testo, int left, int top, bool grigia = false)
    {
        var etichetta = new Label { Text = testo, AutoSize = true, Left = left, Top = top };
        if (grigia)
            etichetta.ForeColor = SystemColors.GrayText;
        parent.Controls.Add(etichetta);
        return etichetta;
    }

    /// <summary>
    /// Places an existing control at the given point inside the parent.
    /// </summary>
    private static void Posiziona(Control parent, Control controllo, int left, int top)
    {
        controllo.Left = left;
        controllo.Top = top;
        parent.Controls.Add(controllo);
    }

    /// <summary>
    /// The title label sits at top, the list 18 pixels lower and 116 high, so it ends at top+134
    /// and the Tutte/Nessuna buttons go at top+138.
    /// </summary>
    private static void CreaListaRuote(Control parent, string titolo, CheckedListBox lista, int left, int top)
    {
        Etichetta(parent, titolo, left, top);
        lista.Left = left;
        lista.Top = top + 18;
        lista.Size = new Size(216, 116);
        lista.CheckOnClick = true;
        lista.MultiColumn = true;
        lista.ColumnWidth = 105;
        lista.IntegralHeight = false;
        // Every wheel is listed and only Bari starts checked; the items are the Ruota values
        // themselves, which CalcolaClassificaAsync casts back from CheckedItems.
        foreach (var ruota in RuotaInfo.Tutte)
            lista.Items.Add(ruota, ruota == Ruota.Bari);
        parent.Controls.Add(lista);
        var tutte = new Button { Text = "Tutte", Left = left, Top = top + 138, Size = new Size(70, 24) };
        var nessuna = new Button { Text = "Nessuna", Left = left + 76, Top = top + 138, Size = new Size(80, 24) };
        tutte.Click += (_, _) => SpuntaRuote(lista, true);
        nessuna.Click += (_, _) => SpuntaRuote(lista, false);
        parent.Controls.Add(tutte);
        parent.Controls.Add(nessuna);
    }

    /// <summary>
    /// Checks or unchecks every item of the list by index.
    /// </summary>
    private static void SpuntaRuote(CheckedListBox lista, bool spunta)
    {
        for (var i = 0; i < lista.Items.Count; i++)
            lista.SetItemChecked(i, spunta);
    }

    /// <summary>
    /// An archive change only refreshes the interval label; an existing ranking is not
    /// recalculated.
    /// </summary>
    private void OnArchivioCambiato(object? sender, EventArgs e) => AggiornaIntervallo();

    /// <summary>
    /// Sets the pickers to the first and last extraction dates; the explicit AggiornaIntervallo
    /// call also covers an empty archive and dates that were already equal, since ValueChanged
    /// fires only on a real change.
    /// </summary>
    private void ImpostaIntervalloCompleto()
    {
        var estrazioni = _servizio.Archivio.Estrazioni;
        if (estrazioni.Count == 0)
        {
            AggiornaIntervallo();
            return;
        }
        _dtpDal.Value = estrazioni[0].Data;
        _dtpAl.Value = estrazioni[^1].Data;
        AggiornaIntervallo();
    }

    /// <summary>
    /// Describes the extractions actually falling between the two dates: the first on or after dal
    /// and the last on or before al, counted by their absolute indices, e.g. indices 100 and 149
    /// give 50 extractions.
    /// </summary>
    private void AggiornaIntervallo()
    {
        var estrazioni = _servizio.Archivio.Estrazioni;
        var dal = _dtpDal.Value.Date;
        var al = _dtpAl.Value.Date;
        var prima = estrazioni.FirstOrDefault(x => x.Data >= dal);
        var ultima = estrazioni.LastOrDefault(x => x.Data <= al);
        // Checks are ordered so an empty archive wins over reversed dates, which win over an empty
        // range; a range that falls between two extractions shows up as prima after ultima.
        if (estrazioni.Count == 0)
            _lblIntervallo.Text = "Archivio vuoto.";
        else if (dal > al)
            _lblIntervallo.Text = "La data iniziale è successiva a quella finale.";
        else if (prima is null || ultima is null || prima.IndiceAssoluto > ultima.IndiceAssoluto)
            _lblIntervallo.Text = "Nessuna estrazione nell'intervallo.";
        else
            _lblIntervallo.Text = $"{ultima.IndiceAssoluto - prima.IndiceAssoluto + 1:N0} estrazioni "
                + $"(indici {prima.IndiceAssoluto}-{ultima.IndiceAssoluto}, "
                + $"dal {prima.Data:dd/MM/yyyy} al {ultima.Data:dd/MM/yyyy})";
    }

    /// <summary>
    /// Prova come spia tutti i candidati (i 90 numeri e, se richiesto, le famiglie di numeri) e ne
    /// classifica l'esito.
    /// </summary>
    private async Task CalcolaClassificaAsync()
    {
        // Checked wheels are copied into new lists so the lambda below keeps this selection even
        // if the user changes the checks later.
        List<Ruota> ruoteSpia = [.. _lstRuoteSpia.CheckedItems.Cast<Ruota>()];
        List<Ruota> ruoteGioco = [.. _lstRuoteGioco.CheckedItems.Cast<Ruota>()];
        // Validation stops at the first problem in this order: no spy wheel, no play wheel,
        // reversed dates.
        var errore = ruoteSpia.Count == 0 ? "Selezionare almeno una ruota spia."
            : ruoteGioco.Count == 0 ? "Selezionare almeno una ruota di gioco."
            : _dtpDal.Value.Date > _dtpAl.Value.Date ? "La data iniziale è successiva a quella finale."
            : null;
        if (errore is not null)
        {
            MessageBox.Show(this, errore, "Parametri non validi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // All control values are read here, on the UI thread, because the loop below runs on a
        // worker thread where WinForms controls must not be touched.
        var dal = _dtpDal.Value.Date;
        var al = _dtpAl.Value.Date;
        var colpi = (int)_nudColpi.Value;
        var numeriPrevisione = _cmbNumeriPrevisione.SelectedIndex + 1;
        var mese = _cmbMese.SelectedIndex;
        var estrazioneDelMese = AnalisiSpia.EstrazioneDelMeseDaVoce(_cmbEstrazioneMese.SelectedIndex);
        var posizioni = _posizioni.Posizioni;
        var conFamiglie = _chkFamiglie.Checked;
        var minimeFamiglie = (int)_nudMinimeFamiglie.Value;
        // Candidate codes: the 90 numbers, plus the family codes when conFamiglie is true;
        // CandidatiSpia maps each code to its spy numbers and family.
        var candidati = CandidatiSpia.Codici(conFamiglie);

        // Factory that rebuilds the analysis parameters for any candidate and any last-cases value
        // from the values captured above; it is kept after the run so a single candidate can be
        // recalculated with the same settings.
        Func<int, int, ParametriSpia> parametri = (spia, ultimiCasi) => new ParametriSpia
        {
            Dal = dal,
            Al = al,
            RuoteSpia = ruoteSpia,
            RuoteGioco = ruoteGioco,
            Spie = CandidatiSpia.Spie(spia),
            NomeFamiglia = CandidatiSpia.Famiglia(spia)?.Nome,
            SpieMinime = CandidatiSpia.Famiglia(spia) is not null ? minimeFamiglie : 0,
            Colpi = colpi,
            NumeriPrevisione = numeriPrevisione,
            UltimiCasi = ultimiCasi,
            Mese = mese,
            EstrazioneDelMese = estrazioneDelMese,
            PosizioniSpia = posizioni,
            QuantiNumeri = 10,
            ConservaSortite = false,
        };

        var archivio = _servizio.Archivio;
        // Progress created on the UI thread posts its callback back to that thread, so the worker
        // can update the label safely.
        var progresso = new Progress<int>(n => _lblRiepilogo.Text =
            $"Calcolo della classifica in corso: {n} di {candidati.Count}...");
        // The compute button and both export buttons stay disabled while the calculation runs.
        _btnCalcola.Enabled = false;
        _btnEsportaPdf.Enabled = _btnEsportaClassifica.Enabled = false;
        List<RigaClassifica> righe;
        try
        {
            // Candidates are analysed one after another on a single worker task, in the order
            // CandidatiSpia.Codici returns them.
            righe = await Task.Run(() =>
            {
                var risultato = new List<RigaClassifica>(candidati.Count);
                for (var i = 0; i < candidati.Count; i++)
                {
                    var spia = candidati[i];
                    // The ranking always uses 0 for the last cases, i.e. every occurrence of the
                    // spy, whatever the UltimiCasi field says; only the detail view applies that
                    // field.
                    risultato.Add(RigaClassifica.Da(spia, AnalisiSpia.Calcola(archivio, parametri(spia, 0))));
                    ((IProgress<int>)progresso).Report(i + 1);
                }
                return risultato;
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Calcolo non riuscito", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblRiepilogo.Text = "Calcolo non riuscito.";
            return;
        }
        finally
        {
            _btnCalcola.Enabled = true;
            // Based on the grids still showing the previous ranking and forecast; MostraClassifica
            // sets them again once the new rows are shown.
            _btnEsportaPdf.Enabled = _gridPrevisioni.Rows.Count > 0;
            _btnEsportaClassifica.Enabled = _gridClassifica.Rows.Count > 0;
        }

        // Salvati per ricalcolare il dettaglio della spia selezionata senza rifare la classifica.
        _parametriClassifica = parametri;
        _classificaConFamiglie = conFamiglie;
        _minimeFamiglieClassifica = minimeFamiglie;
        _ultimaClassifica = righe;

        // Shows the new ranking, selects the top row and moves the focus to the grid.
        MostraClassifica(daCalcolo: true);
    }

    /// <summary>
    /// Riordina e mostra la classifica calcolata, tenendo conto del minimo di previsioni concluse.
    /// <paramref name="daCalcolo"/> = chiamata subito dopo un calcolo completo (la spia migliore
    /// viene mostrata e il focus passa alla classifica).
    /// </summary>
    private void MostraClassifica(bool daCalcolo = false)
    {
        if (_ultimaClassifica is null || _parametriClassifica is null)
            return; // nessun calcolo ancora fatto: non c'è niente da riordinare
        // Candidate 1 is only a way to get the shared settings (dates, wheels, colpi, month,
        // positions) for the heading; none of the fields read from p depend on the spy.
        var p = _parametriClassifica(1, 0);
        var minimo = (int)_nudMinimoPrevisioni.Value;
        // Zero-forecast candidates are always dropped, even with a minimum of 0, so Copertura is
        // never null here. Ties are broken by more forecasts, more forecasts with an ambo, then
        // lower code: two spies at 75.0 % with 40 and 60 forecasts rank the 60 first.
        var ordinata = _ultimaClassifica
            .Where(x => x.Concluse > 0 && x.Concluse >= minimo)
            // Prima la copertura (previsioni concluse con almeno un'ambata), poi il numero delle
            // previsioni: a parità di copertura una spia con più previsioni è più affidabile.
            .OrderByDescending(x => x.Copertura ?? -1)
            .ThenByDescending(x => x.Concluse)
            .ThenByDescending(x => x.ConAmbo)
            .ThenBy(x => x.Spia)
            .ToList();
        // The spy column is widened when families are in the ranking, since their names take more
        // space than a number.
        _gridClassifica.Columns["spia"].FillWeight = _classificaConFamiglie ? 120 : 50;

        var righe = new List<DataGridViewRow>(ordinata.Count);
        var posizione = 0;
        foreach (var r in ordinata)
        {
            posizione++;
            // The row keeps its RigaClassifica in Tag; MostraSpiaSelezionata reads it back to know
            // which candidate to recalculate, so the row stays correct even after the user
            // re-sorts the grid.
            var riga = new DataGridViewRow { Tag = r };
            riga.CreateCells(_gridClassifica,
                posizione, CandidatiSpia.Nome(r.Spia), r.Uscite, r.Concluse, r.ConAmbata,
                Pct(r.Copertura), Pct(r.PercAmbo), Pct(r.PercTerno), r.InGioco);
            // Cell 8 is the "In gioco" column; it is blue only when the candidate's last forecast
            // is still running.
            if (r.InGioco.Length > 0)
                riga.Cells[8].Style.ForeColor = Color.MediumBlue;
            righe.Add(riga);
        }

        // Optional filters are appended only when set: month 0, occurrence-of-month 0 and null
        // positions leave nothing in the heading.
        var mesePart = p.Mese != 0 ? $", solo uscite di {NomeMese(p.Mese).ToLower(Italiano)}" : "";
        if (p.EstrazioneDelMese != 0)
            mesePart += $", solo nella {AnalisiSpia.NomeEstrazioneDelMese(p.EstrazioneDelMese)}";
        if (p.PosizioniSpia is not null)
            mesePart += $", {AnalisiSpia.DescrizionePosizioni(p.PosizioniSpia)}";
        _lblClassifica.Text = "Classifica delle 90 spie"
            + (_classificaConFamiglie
                ? $" e delle {FamiglieNumeri.Tutte.Count} famiglie (almeno {_minimeFamiglieClassifica} numeri sulla stessa ruota)"
                : "")
            + $" su {RuoteTesto(p.RuoteSpia)}, gioco su {RuoteTesto(p.RuoteGioco)}, "
            + $"{p.Colpi} colpi, previsione di {p.NumeriPrevisione} {(p.NumeriPrevisione == 1 ? "numero" : "numeri")}{mesePart}.\r\n"
            + "Copertura = % di previsioni concluse con almeno un'ambata."
            + (righe.Count < _ultimaClassifica.Count
                ? $"  Escluse {_ultimaClassifica.Count - righe.Count} spie con meno di {Math.Max(1, minimo)} previsioni concluse."
                : "")
            + (righe.Count == 0 ? "\r\nNessuna spia raggiunge il minimo di previsioni concluse: abbassare «Minimo previsioni»." : "");
        _lblClassifica.ForeColor = righe.Count == 0 ? Color.DarkRed : SystemColors.ControlText;

        _gridClassifica.Rows.Clear();
        _gridClassifica.Rows.AddRange(righe.ToArray());
        _btnEsportaClassifica.Enabled = righe.Count > 0;
        // Selecting the first row makes the best candidate the current one, which the call below
        // then details.
        if (_gridClassifica.Rows.Count > 0)
        {
            _gridClassifica.CurrentCell = _gridClassifica.Rows[0].Cells[0];
            _gridClassifica.Rows[0].Selected = true;
            if (daCalcolo)
                _gridClassifica.Focus(); // dopo un calcolo l'attenzione va alla classifica
        }

        // With an empty ranking the detail is cleared too, and _ultimoRisultato is reset so later
        // stake changes cannot redraw forecasts of a candidate no longer listed.
        if (_gridClassifica.Rows.Count == 0)
        {
            _gridPrevisioni.Rows.Clear();
            _ultimoRisultato = null;
            _lblPrevisioni.Text = "";
            _lblRiepilogo.Text = "Nessuna spia in classifica con le impostazioni attuali.";
            _btnEsportaPdf.Enabled = false;
        }
        else
        {
            // Aggiorna la tabella delle previsioni sulla spia rimasta in prima posizione.
            MostraSpiaSelezionata();
        }
    }

    /// <summary>
    /// Ricalcola e mostra il dettaglio della spia selezionata in classifica.
    /// </summary>
    private void MostraSpiaSelezionata()
    {
        // Does nothing before the first ranking or when no row is current, for example while the
        // grid is being cleared and refilled.
        if (_parametriClassifica is null || _gridClassifica.CurrentRow?.Tag is not RigaClassifica riga)
            return;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            // Uses the stored factory, so the detail has the same settings as the ranking except
            // for the current UltimiCasi value.
            var p = _parametriClassifica(riga.Spia, (int)_nudUltimiCasi.Value);
            // The single-candidate analysis runs synchronously on the UI thread under a wait
            // cursor.
            MostraRisultato(AnalisiSpia.Calcola(_servizio.Archivio, p));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Analisi non riuscita", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>
    /// Writes the summary line for one analysed spy: spy or family, active filters, wheels,
    /// occurrence count over the extractions in range, and, if the last occurrence has not used all
    /// its colpi yet, that pending occurrence.
    /// </summary>
    private void MostraRisultato(RisultatoSpia r)
    {
        var p = r.Parametri;
        // Plain spies are listed with two digits joined by dashes, e.g. numbers 5 and 12 give
        // "Spia 05-12".
        var spie = p.NomeFamiglia is not null
            ? $"Spie della famiglia «{p.NomeFamiglia}» (almeno {p.SpieMinime} sulla stessa ruota)"
            : $"Spia {string.Join("-", p.Spie.Select(n => n.ToString("00")))}";
        var mesePart = p.Mese != 0 ? $", solo uscite di {NomeMese(p.Mese).ToLower(Italiano)}" : "";
        if (p.EstrazioneDelMese != 0)
            mesePart += $", solo nella {AnalisiSpia.NomeEstrazioneDelMese(p.EstrazioneDelMese)}";
        if (p.PosizioniSpia is not null)
            mesePart += $", {AnalisiSpia.DescrizionePosizioni(p.PosizioniSpia)}";
        var ultimiCasi = p.UltimiCasi > 0 ? $", solo le ultime {p.UltimiCasi} uscite della spia" : "";
        var testo = $"{spie}{mesePart}{ultimiCasi} su {RuoteTesto(p.RuoteSpia)}, gioco su {RuoteTesto(p.RuoteGioco)}: "
            + $"{r.Eventi.Count:N0} uscite in {r.EstrazioniNellIntervallo:N0} estrazioni " +
            $"({r.EventiCompleti:N0} con tutti i {p.Colpi} colpi disponibili).";
        var inCorso = r.EventoInCorso;
        if (inCorso is not null)
            testo += $"\r\nUltima uscita della spia il {inCorso.Estrazione.Data:dd/MM/yyyy} ({inCorso.SpieUsciteTesto}): "
                + $"trascorsi {inCorso.ColpiEsaminati} colpi su {p.Colpi}, ancora in gioco.";
        _lblRiepilogo.Text = testo;
        MostraPrevisioni(r);
    }

    /// <summary>
    /// Fills the forecast grid and the statistics and simulation text from a result; it also
    /// records the result so stake changes can call it again.
    /// </summary>
    private void MostraPrevisioni(RisultatoSpia r)
    {
        _ultimoRisultato = r;
        var colpi = r.Parametri.Colpi;
        var righe = new List<DataGridViewRow>(r.Previsioni.Count);
        var puntate = new Puntate { Ambata = _nudPuntataAmbata.Value, Ambo = _nudPuntataAmbo.Value, Terno = _nudPuntataTerno.Value };
        var estrazioni = _servizio.Archivio.Estrazioni;
        decimal speso = 0m, vinto = 0m;
        var giocate = 0;

        // Forecasts are walked in reverse, so the grid lists them from last to first and the last
        // forecast, the one checked below as possibly still in play, comes at the top.
        foreach (var p in r.Previsioni.Reverse())
        {
            // The best hit decides the outcome: terno before ambo before ambata; a valid forecast
            // still running with no hit reads "in attesa", and one that used all its colpi with no
            // hit reads "Negativo".
            var esito = !p.Valida ? "storico insufficiente"
                : p.Terni > 0 ? "Terno"
                : p.Ambi > 0 ? "Ambo"
                : p.Ambate > 0 ? "Ambata"
                : p.InCorso ? "in attesa"
                : "Negativo";
            if (p.Valida && p.InCorso)
                esito += $" (in corso {p.Evento.ColpiEsaminati}/{colpi})";
            var gioco = SimulazioneGioco.Simula(estrazioni, p, puntate);
            // Only finished plays count in the totals: a play that already won, or a forecast no
            // longer running; a running play without a win shows its spending so far but stays out
            // of the totals.
            if (gioco is not null && (gioco.Vinto || !p.InCorso))
            {
                speso += gioco.Spesa;
                vinto += gioco.Vincita;
                giocate++;
            }
            var speseCella = gioco is null ? "" : Euro(gioco.Spesa);
            // Winnings cell: the win amount if it won, "-" if it is still running without a win,
            // otherwise € 0,00; blank when Simula returned null.
            var incassoCella = gioco is null ? "" : gioco.Vinto ? Euro(gioco.Vincita)
                : p.InCorso ? "-" : Euro(0m);
            var riga = new DataGridViewRow();
            riga.CreateCells(_gridPrevisioni,
                p.Evento.Estrazione.Data.ToString("dd/MM/yyyy"),
                p.Evento.SpieUsciteTesto,
                p.Valida ? p.NumeriTesto : "-",
                p.Evento.ColpiEsaminati,
                p.Valida ? (object)p.Ambate : "",
                p.Valida ? (object)p.Ambi : "",
                p.Valida ? (object)p.Terni : "",
                TestoEsito(p.PrimaAmbata),
                TestoEsito(p.PrimoAmbo),
                TestoEsito(p.PrimoTerno),
                speseCella,
                incassoCella,
                esito);
            // Background follows the best hit and the text colour follows validity and whether the
            // forecast is still running, so a running forecast with an ambata is light green with
            // blue text.
            if (p.Terni > 0)
                riga.DefaultCellStyle.BackColor = ColoreTerno;
            else if (p.Ambi > 0)
                riga.DefaultCellStyle.BackColor = ColoreAmbo;
            else if (p.Ambate > 0)
                riga.DefaultCellStyle.BackColor = ColoreAmbata;
            if (!p.Valida)
                riga.DefaultCellStyle.ForeColor = SystemColors.GrayText;
            else if (p.InCorso)
                riga.DefaultCellStyle.ForeColor = Color.MediumBlue;
            righe.Add(riga);
        }

        _gridPrevisioni.Rows.Clear();
        _gridPrevisioni.Rows.AddRange(righe.ToArray());
        _gridPrevisioni.ClearSelection();
        if (_gridPrevisioni.Rows.Count > 0)
        {
            // The scroll position can throw while the grid cannot yet display rows; the exception
            // is ignored.
            try { _gridPrevisioni.FirstDisplayedScrollingRowIndex = 0; }
            catch (InvalidOperationException) { /* finestra non ancora visibile: nulla da mostrare */ }
        }

        // Finished forecasts are counted with the same rule as RigaClassifica.Da, valid and no
        // longer running, so with UltimiCasi at 0 these counts line up with the ranking row.
        var concluse = r.Previsioni.Where(p => p.Valida && !p.InCorso).ToList();
        var n = concluse.Count;
        var conAmbata = concluse.Count(p => p.Ambate > 0);
        var conAmbo = concluse.Count(p => p.Ambi > 0);
        var conTerno = concluse.Count(p => p.Terni > 0);
        var testo = $"Previsioni concluse: {n:N0}.  Con almeno un'ambata: {conAmbata:N0} ({Pct(conAmbata, n)})" +
            $"  –  con ambo: {conAmbo:N0} ({Pct(conAmbo, n)})  –  con terno: {conTerno:N0} ({Pct(conTerno, n)}).\r\n" +
            $"Totale sortiti entro {colpi} colpi: {concluse.Sum(p => p.Ambate):N0} ambate, " +
            $"{concluse.Sum(p => p.Ambi):N0} ambi, {concluse.Sum(p => p.Terni):N0} terni.";
        // The sign is printed separately and the amount as absolute, e.g. spent 10 and won 7.50
        // gives saldo "-€ 2,50".
        var saldo = vinto - speso;
        testo += $"\r\nSimulazione di gioco ({giocate:N0} giocate concluse): speso {Euro(speso)}, " +
            $"vinto {Euro(vinto)} netti, saldo {(saldo >= 0 ? "+" : "-")}{Euro(Math.Abs(saldo))}.";
        // Only the last forecast can be reported as in play, and only when it is valid and still
        // running.
        var ultima = r.Previsioni.LastOrDefault();
        if (ultima is { Valida: true, InCorso: true })
            testo += $"\r\nPrevisione in gioco: {ultima.NumeriTesto} su {RuoteTesto(ultima.RuoteGioco)} "
                + $"(spia del {ultima.Evento.Estrazione.Data:dd/MM/yyyy}, trascorsi {ultima.Evento.ColpiEsaminati} "
                + $"colpi su {colpi}).";
        _lblPrevisioni.Text = testo;
        _btnEsportaPdf.Enabled = _gridPrevisioni.Rows.Count > 0;
    }

    /// <summary>
    /// Italian currency text with two decimals and thousands separators, e.g. 1234.5 becomes "€
    /// 1.234,50".
    /// </summary>
    private static string Euro(decimal importo) => "€ " + importo.ToString("N2", Italiano);

    /// <summary>
    /// Empty for a hit that never happened; otherwise the colpo number, the wheel code and the date
    /// with a two-digit year.
    /// </summary>
    private static string TestoEsito(Esito? e) => e is null
        ? ""
        : $"{e.Colpo}° colpo  {RuotaInfo.Codice(e.Ruota)}  {e.Data:dd/MM/yy}";

    /// <summary>
    /// One decimal plus a percent sign, e.g. 66.666 gives "66,7 %"; null prints "-".
    /// </summary>
    private static string Pct(double? v) => v is null ? "-" : v.Value.ToString("0.0", Italiano) + " %";

    /// <summary>
    /// Percentage of x over n with one decimal, e.g. 3 of 40 gives "7,5 %"; n of 0 prints "-"
    /// instead of dividing by zero.
    /// </summary>
    private static string Pct(int x, int n)
        => n == 0
           ? "-"
           : (100.0 * x / n).ToString("0.0", Italiano) + " %";

    /// <summary>Esporta la classifica delle spie in PDF.</summary>
    private Task EsportaClassificaPdfAsync()
    {
        var intestazione = new List<string> { "Estrazioni analizzate: " + _lblIntervallo.Text };
        intestazione.AddRange(_lblClassifica.Text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries));
        return EsportaGrigliaPdfAsync(_gridClassifica, _btnEsportaClassifica,
            "SuperSpia - Classifica delle spie (ricerca spia ottimale)",
            $"SuperSpia_classifica_spie_{DateTime.Now:yyyyMMdd_HHmm}.pdf", intestazione);
    }

    /// <summary>
    /// Esporta una griglia in PDF nel file scelto dall'utente.
    /// </summary>
    private async Task EsportaGrigliaPdfAsync(DataGridView griglia, Button pulsante,
                                              string titolo, string nomeFile,
                                              IReadOnlyList<string> intestazione)
    {
        if (!EsportazionePdf.Disponibile)
        {
            MessageBox.Show(this,
                "Per esportare in PDF serve la stampante \"Microsoft Print to PDF\" di Windows, " +
                "che su questo PC non risulta installata.\n\nSi può aggiungere da Impostazioni > " +
                "Dispositivi > Stampanti e scanner.", "Esporta PDF",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string percorso;
        using (var dialogo = new SaveFileDialog
        {
            Title = "Esporta in PDF",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            FileName = nomeFile,
        })
        {
            // Cancelling the dialog ends the export without touching the button.
            if (dialogo.ShowDialog(this) != DialogResult.OK)
                return;
            percorso = dialogo.FileName;
        }

        pulsante.Enabled = false;
        try
        {
            bool creato;
            using (new CursoreAttesa())
            {
                // Esporta only starts the print; AttendiFileAsync then waits for the file to
                // appear, and false means it did not appear in time.
                EsportazionePdf.Esporta(percorso, titolo, intestazione, griglia);
                creato = await EsportazionePdf.AttendiFileAsync(percorso, 15);
            }
            if (!creato)
            {
                MessageBox.Show(this, "Il PDF non è stato creato entro il tempo previsto.",
                    "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Esportazione non riuscita:\n" + ex.Message,
                "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally
        {
            // Runs on every path, including failures and the timeout return.
            pulsante.Enabled = griglia.Rows.Count > 0;
        }

        var apri = MessageBox.Show(this, $"PDF creato:\n{percorso}\n\nAprirlo adesso?",
            "Esporta PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (apri == DialogResult.Yes)
        {
            try
            {
                // On .NET Framework Process.Start with a path uses the shell, so the PDF opens in
                // the application associated with .pdf files.
                System.Diagnostics.Process.Start(percorso);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile aprire il file:\n" + ex.Message,
                    "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Exports the forecast grid with the same flow as EsportaGrigliaPdfAsync; its header is the
    /// interval label followed by the lines of the summary and of the statistics text.
    /// </summary>
    private async Task EsportaPdfAsync()
    {
        if (!EsportazionePdf.Disponibile)
        {
            MessageBox.Show(this,
                "Per esportare in PDF serve la stampante \"Microsoft Print to PDF\" di Windows, " +
                "che su questo PC non risulta installata.\n\nSi può aggiungere da Impostazioni > " +
                "Dispositivi > Stampanti e scanner.", "Esporta PDF",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string percorso;
        using (var dialogo = new SaveFileDialog
        {
            Title = "Esporta risultati in PDF",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            FileName = $"SuperSpia_spia_ottimale_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
        })
        {
            if (dialogo.ShowDialog(this) != DialogResult.OK)
                return;
            percorso = dialogo.FileName;
        }

        // Splitting on both CRLF and LF and dropping empty entries turns each label line into one
        // header line.
        var intestazione = new List<string> { "Estrazioni analizzate: " + _lblIntervallo.Text };
        intestazione.AddRange(_lblRiepilogo.Text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries));
        intestazione.AddRange(_lblPrevisioni.Text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries));
        _btnEsportaPdf.Enabled = false;
        try
        {
            bool creato;
            using (new CursoreAttesa())
            {
                EsportazionePdf.Esporta(percorso, "SuperSpia - Ricerca spia ottimale",
                    intestazione, _gridPrevisioni);
                creato = await EsportazionePdf.AttendiFileAsync(percorso, 15);
            }
            if (!creato)
            {
                MessageBox.Show(this, "Il PDF non è stato creato entro il tempo previsto.",
                    "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Esportazione non riuscita:\n" + ex.Message,
                "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally
        {
            // Re-enables export only if the forecast grid still has rows, on every exit path.
            _btnEsportaPdf.Enabled = _gridPrevisioni.Rows.Count > 0;
        }

        var apri = MessageBox.Show(this, $"PDF creato:\n{percorso}\n\nAprirlo adesso?",
            "Esporta PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (apri == DialogResult.Yes)
        {
            try
            {
                System.Diagnostics.Process.Start(percorso);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile aprire il file:\n" + ex.Message,
                    "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Italian month name with a capital first letter, e.g. 1 gives "Gennaio"; callers pass only 1
    /// to 12, since 0 means no month filter.
    /// </summary>
    private static string NomeMese(int mese)
    {
        var nome = Italiano.DateTimeFormat.GetMonthName(mese);
        return char.ToUpper(nome[0], Italiano) + nome[1..];
    }

    /// <summary>
    /// Exactly eleven wheels print as "tutte le ruote"; any other selection lists the wheel codes
    /// separated by commas.
    /// </summary>
    private static string RuoteTesto(IReadOnlyList<Ruota> ruote) => ruote.Count == RuotaInfo.NumeroRuote
        ? "tutte le ruote"
        : string.Join(", ", ruote.Select(RuotaInfo.Codice));

    /// <summary>Esito di un candidato spia nella classifica.</summary>
    private sealed class RigaClassifica
    {
        /// <summary>
        /// Counts for one candidate: occurrences of the spy, finished forecasts and how many of
        /// those had at least an ambata, an ambo or a terno. Uscite counts every event, including
        /// those that produced no finished forecast.
        /// </summary>
        public int Spia, Uscite, Concluse, ConAmbata, ConAmbo, ConTerno;
        /// <summary>
        /// Percentages of finished forecasts, null when there are none, e.g. 30 with an ambata out
        /// of 40 gives a coverage of 75.0.
        /// </summary>
        public double? Copertura => Concluse == 0 ? null : 100.0 * ConAmbata / Concluse;
        public double? PercAmbo => Concluse == 0 ? null : 100.0 * ConAmbo / Concluse;
        public double? PercTerno => Concluse == 0 ? null : 100.0 * ConTerno / Concluse;
        /// <summary>
        /// Numbers of the forecast still in play, empty when the last forecast is finished or not
        /// valid.
        /// </summary>
        public string InGioco = "";

        /// <summary>
        /// Summarises one analysis into a ranking row; finished means valid and no longer running,
        /// so running forecasts and forecasts without enough history do not count towards coverage.
        /// </summary>
        public static RigaClassifica Da(int spia, RisultatoSpia r)
        {
            var concluse = r.Previsioni.Where(p => p.Valida && !p.InCorso).ToList();
            var ultima = r.Previsioni.LastOrDefault();
            return new RigaClassifica
            {
                Spia = spia,
                Uscite = r.Eventi.Count,
                Concluse = concluse.Count,
                ConAmbata = concluse.Count(p => p.Ambate > 0),
                ConAmbo = concluse.Count(p => p.Ambi > 0),
                ConTerno = concluse.Count(p => p.Terni > 0),
                InGioco = ultima is { Valida: true, InCorso: true } ? ultima.NumeriTesto : "",
            };
        }
    }

}
