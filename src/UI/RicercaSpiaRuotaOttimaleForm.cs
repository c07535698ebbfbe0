/*
 * Builds a window that runs every candidate spy code on every draw wheel, or on every pair of spy
 * wheel and play wheel, over a date range, scores each combination by simulated betting and ranks
 * them. The calculation runs on a worker task with Parallel.For. It fills one RigaClassifica per
 * combination from AnalisiSpia.Calcola and SimulazioneGioco.Simula, and it can be cancelled
 * through the shared CancellationTokenSource, which is non-null only while a run is active. On
 * success the full unfiltered list, the parameter closure and the stakes are kept in fields. The
 * minimum-sample filter then redraws the ranking from memory, and the stake spinners redraw the
 * prediction list from memory. Selecting a ranking row re-runs the analysis for that single
 * combination, with the recent-cases limit, and fills the prediction grid newest first; both grids
 * export to PDF through EsportazionePdf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SuperSpia.Analisi;
using SuperSpia.Data;
using SuperSpia.Model;

namespace SuperSpia.UI
{
    /// <summary>
    /// Ricerca della spia e della sua ruota che abbiano reso meglio nel passato.
    /// Il programma prova tutti i numeri da 1 a 90 su ciascuna delle 11 ruote (e,
    /// se richiesto, la previsione su ciascuna ruota), calcola per ogni combinazione la verifica
    /// colpo per colpo e la simulazione di gioco, e presenta una classifica.
    /// </summary>
    public sealed class RicercaSpiaRuotaOttimaleForm : Form
    {
        /// <summary>
        /// Italian culture used for every number and month name in labels and cells, so decimals
        /// use a comma, e.g. 12.5 with N2 becomes "12,50".
        /// </summary>
        private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");
        /// <summary>
        /// Row backgrounds in the prediction grid by best hit: the strongest green for a terno,
        /// lighter for an ambo, palest for an ambata only; MostraPrevisioni checks them in that
        /// order.
        /// </summary>
        private static readonly Color ColoreTerno = Color.FromArgb(150, 220, 160);
        private static readonly Color ColoreAmbo = Color.FromArgb(200, 238, 205);
        private static readonly Color ColoreAmbata = Color.FromArgb(236, 248, 238);

        /// <summary>Righe mostrate al massimo in classifica, ordinate per rendimento e saldo.</summary>
        private const int MassimoRigheClassifica = 1000;

        /// <summary>
        /// Source of the draw archive, read for the interval label, the calculation and the
        /// simulation; its ArchivioCambiato event is subscribed in the constructor and dropped on
        /// FormClosed.
        /// </summary>
        private readonly ArchivioService _servizio;

        // Classifica dell'ultimo calcolo: i filtri di presentazione (campione minimo) e il cambio
        // di scala delle puntate si riapplicano dalla memoria, senza ricalcolare ogni combinazione.
        private RisultatoSpia? _ultimoRisultato;
        /// <summary>
        /// Snapshot of the options used by the last successful calculation. MostraClassifica builds
        /// its heading from these and not from the current check boxes, so the heading keeps
        /// describing the ranking on screen after the user toggles options without recalculating.
        /// </summary>
        private bool _classificaConFamiglie;
        private int _minimeFamiglieClassifica;
        /// <summary>
        /// Closure built in CalcolaClassificaAsync that holds the dates, draws, month filters and
        /// positions of that run; it takes spy code, spy wheel, play wheel and recent-case limit.
        /// MostraCombinazioneSelezionata reuses it, so the detail list follows the settings of the
        /// last calculation, not what the controls show now.
        /// </summary>
        private Func<int, Ruota, Ruota, int, ParametriSpia>? _parametriClassifica;
        /// <summary>
        /// Every combination of the last run, unfiltered and in generation order; the minimum
        /// filter, the sorting and the 1000-row cut are applied again on each redraw.
        /// </summary>
        private List<RigaClassifica>? _ultimaClassifica;
        /// <summary>
        /// Stakes used in the last run; AggiornaAvvisoPuntate compares them with the spinners to
        /// tell when the ranking order belongs to other stakes.
        /// </summary>
        private Puntate? _puntateClassifica;
        private bool _classificaRuoteDiverse;
        /// <summary>
        /// Elapsed time of the last successful run, shown in the ranking heading in seconds with
        /// one decimal.
        /// </summary>
        private TimeSpan _durataClassifica;

        // Annullamento di un calcolo in corso (pulsante e chiusura della finestra).
        private CancellationTokenSource? _annulla;

        #region Controlli

        private readonly DateTimePicker _dtpDal = new() { Format = DateTimePickerFormat.Short, Width = 105 };
        private readonly DateTimePicker _dtpAl = new() { Format = DateTimePickerFormat.Short, Width = 105 };
        private readonly Label _lblIntervallo = new() { AutoSize = true };
        /// <summary>
        /// Number of draws each prediction is followed after the spy appears, 1 to 500, default 13;
        /// it is read once per calculation into the parameter closure.
        /// </summary>
        private readonly NumericUpDown _nudColpi = new() { Minimum = 1, Maximum = 500, Value = 13, Width = 60 };
        private readonly Button _btnCalcola = new() { Text = "Calcola classifica", Size = new Size(296, 50) };
        /// <summary>
        /// Four entries; CalcolaClassificaAsync turns the selected index into a count by adding
        /// one, so the default index 2 means 3 numbers.
        /// </summary>
        private readonly ComboBox _cmbNumeriPrevisione = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        /// <summary>
        /// Zero means no limit. The value is passed only when a single combination is recomputed
        /// for the right-hand list; the ranking always runs with 0.
        /// </summary>
        private readonly NumericUpDown _nudUltimiCasi = new() { Minimum = 0, Maximum = 5000, Value = 0, Width = 60 };
        /// <summary>
        /// Index 0 is "Tutti" and indices 1 to 12 are the months in order, so SelectedIndex is used
        /// directly as the month number, with 0 meaning every month.
        /// </summary>
        private readonly ComboBox _cmbMese = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        private readonly PosizioniSpiaControl _posizioni = new(44);
        /// <summary>
        /// Entries come from AnalisiSpia.VociEstrazioneDelMese; AnalisiSpia.EstrazioneDelMeseDaVoce
        /// converts the selected index at calculation time.
        /// </summary>
        private readonly ComboBox _cmbEstrazioneMese = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, MaxDropDownItems = 21 };
        /// <summary>
        /// When checked, each spy wheel is paired with every play wheel, its own included;
        /// NumeroCombinazioni counts this as a factor of 11.
        /// </summary>
        private readonly CheckBox _chkRuoteDiverse = new() { Text = "Spia e gioco su ruote diverse", AutoSize = true };
        private readonly Label _lblCombinazioni = new() { AutoSize = false, Size = new Size(476, 36), ForeColor = SystemColors.GrayText };
        /// <summary>
        /// Default stakes per draw for ambata, ambo and terno; the three feed PuntateAttuali, and a
        /// change redraws the prediction list from the stored result.
        /// </summary>
        private readonly NumericUpDown _nudPuntataAmbata = CreaPuntata(1.00m);
        private readonly NumericUpDown _nudPuntataAmbo = CreaPuntata(0.80m);
        private readonly NumericUpDown _nudPuntataTerno = CreaPuntata(0.20m);
        private readonly Label _lblRiepilogo = new();
        private readonly DataGridView _gridPrevisioni = new();
        private readonly Label _lblPrevisioni = new();
        private readonly Button _btnEsportaPdf = new() { Text = "Esporta PDF...", Dock = DockStyle.Top, Height = 32, Enabled = false };
        private readonly DataGridView _gridClassifica = new();
        private readonly Label _lblClassifica = new();
        private readonly Button _btnEsportaClassifica = new() { Text = "Esporta PDF...", Dock = DockStyle.Top, Height = 32, Enabled = false };
        /// <summary>
        /// Minimum number of concluded predictions a combination needs to appear in the ranking;
        /// changing it only refilters _ultimaClassifica.
        /// </summary>
        private readonly NumericUpDown _nudMinimoPrevisioni = new() { Minimum = 0, Maximum = 5000, Value = 30, Width = 60 };
        private readonly ImpostazioniModulo _impostazioni = new("RicercaSpiaRuotaOttimale");
        private readonly CheckBox _chkFamiglie = new() { Text = $"Anche le {FamiglieNumeri.Tutte.Count} famiglie", AutoSize = true };
        /// <summary>
        /// How many numbers of a family must come out on the spy wheel. It becomes SpieMinime for
        /// family codes only and is enabled only while _chkFamiglie is checked.
        /// </summary>
        private readonly NumericUpDown _nudMinimeFamiglie = new()
        { Minimum = 1, Maximum = 5, Value = 2, Width = 42, TextAlign = HorizontalAlignment.Center, Enabled = false };
        /// <summary>Spiegazione del campione minimo.</summary>
        private readonly Label _lblNotaMinimo = new() { AutoSize = false };
        /// <summary>
        /// Shown when the stakes differ from those of the last run; the text is empty otherwise.
        /// </summary>
        private readonly Label _lblAvvisoPuntate = new() { AutoSize = false, ForeColor = Color.DarkRed };

        /// <summary>Puntata d'esempio secondo il gioco del Lotto, fino a 1.000 €.</summary>
        private static NumericUpDown CreaPuntata(decimal valore) => new()
        {
            DecimalPlaces = 2,
            Increment = 0.05m,
            Minimum = 0m,
            Maximum = 1000m,
            Value = valore,
            Width = 64,
            TextAlign = HorizontalAlignment.Right
        };

        #endregion

        /// <summary>
        /// Builds the whole layout in code. Font is set first because PreparaGriglia and the bold
        /// labels derive their fonts from it; settings are bound and restored only in Load, once
        /// the window has its real size.
        /// </summary>
        public RicercaSpiaRuotaOttimaleForm(ArchivioService servizio)
        {
            _servizio = servizio;
            Font = new Font("Segoe UI", 9F);
            Text = "Ricerca spia e ruota ottimale";
            try
            {
                // Reuses the icon of the running executable; any failure leaves the default icon
                // in place.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { /* icona non estraibile: si usa quella da applicazione */ }
            ClientSize = new Size(1500, 800);
            MinimumSize = new Size(1400, 620);
            StartPosition = FormStartPosition.CenterParent;

            // La spia non si indica dall'utente: il programma la cerca tra tutte le spie e
            // tutte le ruote (e la relativa previsione) analizzando l'intervallo scelto.
            var parametri = CreaParametri();
            // Summary strip under the parameter panel: it holds the starting hint, the progress
            // text during a calculation and the description of the selected combination.
            _lblRiepilogo.Dock = DockStyle.Top;
            _lblRiepilogo.Height = 48;
            _lblRiepilogo.Padding = new Padding(10, 6, 10, 0);
            _lblRiepilogo.Text = "Impostare i parametri e premere «Calcola classifica»: verranno provate tutte le spie da "
                + "1 a 90 su tutte le ruote "
                + "(la previsione si gioca sulla stessa ruota della spia, salvo l'opzione «Spia e gioco su ruote diverse»).";

            // --- Griglia delle previsioni della spia selezionata ---
            PreparaGriglia(_gridPrevisioni);
            // Column order here is the cell order CreateCells uses in MostraPrevisioni: date,
            // spies out, numbers, draws examined, hit counts, first hits, spend, win and outcome.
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
            foreach (string nome in new[] { "colpi", "ambate", "ambi", "terni" })
                _gridPrevisioni.Columns[nome].FillWeight = 55;
            foreach (string nome in new[] { "primaAmbata", "primoAmbo", "primoTerno" })
                _gridPrevisioni.Columns[nome].FillWeight = 130;
            OrdinamentoGriglie.Attiva(_gridPrevisioni);

            _lblPrevisioni.Dock = DockStyle.Fill;
            _lblPrevisioni.Padding = new Padding(6, 6, 6, 0);
            _lblPrevisioni.Text = "Selezionare una combinazione della classifica per vederne le previsioni, "
                + "verificate colpo per colpo e giocate con le puntate indicate.";
            var fasciaPrevisioni = new Panel { Dock = DockStyle.Right, Width = 150,
                Padding = new Padding(8, 12, 8, 12) };
            fasciaPrevisioni.Controls.Add(_btnEsportaPdf);
            var barraPrevisioni = new Panel { Dock = DockStyle.Top, Height = 84 };
            // The label is added before its right strip. Docking lays out the control added later
            // first, so the strip claims the right edge and the Fill label takes what remains.
            barraPrevisioni.Controls.Add(_lblPrevisioni);
            barraPrevisioni.Controls.Add(fasciaPrevisioni);
            // The handler awaits the export, so the window keeps responding while the PDF is being
            // written.
            _btnEsportaPdf.Click += async (_, _) => await EsportaPdfAsync();

            // --- Classifica delle combinazioni spia/ruota (esito del calcolo) ---
            PreparaGriglia(_gridClassifica);
            // Column indices matter: MostraClassifica colours cells 10, 11 and 12, which are
            // saldo, rendimento and inGioco in this order; adding or moving a column here shifts
            // them.
            _gridClassifica.Columns.Add("pos", "Pos.");
            _gridClassifica.Columns.Add("spia", "Spia");
            _gridClassifica.Columns.Add("ruotaSpia", "Ruota");
            _gridClassifica.Columns.Add("ruotaGioco", "Ruota gioco");
            _gridClassifica.Columns.Add("concluse", "Previs.");
            _gridClassifica.Columns.Add("copertura", "Copert.");
            _gridClassifica.Columns.Add("ambo", "% ambo");
            _gridClassifica.Columns.Add("terno", "% terno");
            _gridClassifica.Columns.Add("speso", "Speso");
            _gridClassifica.Columns.Add("vinto", "Vinto");
            _gridClassifica.Columns.Add("saldo", "Saldo");
            _gridClassifica.Columns.Add("rendimento", "Rendim.");
            _gridClassifica.Columns.Add("inGioco", "In gioco");
            _gridClassifica.Columns["spia"].DefaultCellStyle.Font = new Font(Font.FontFamily, 9F, FontStyle.Bold);
            _gridClassifica.Columns["rendimento"].DefaultCellStyle.Font =
                new Font(Font.FontFamily, 8F, FontStyle.Bold);
            foreach (string nome in new[] { "pos", "spia", "concluse" })
                _gridClassifica.Columns[nome].FillWeight = 50;
            foreach (string nome in new[] { "ruotaSpia", "ruotaGioco" })
                _gridClassifica.Columns[nome].FillWeight = 80;
            foreach (string nome in new[] { "speso", "vinto", "saldo" })
                _gridClassifica.Columns[nome].FillWeight = 95;   // importi a 6 cifre: più larghi
            _gridClassifica.Columns["inGioco"].FillWeight = 105;
            // Negli esiti con ruote diverse la classifica mostra due colonne per la ruota.
            _gridClassifica.Columns["ruotaGioco"].Visible = false;
            OrdinamentoGriglie.Attiva(_gridClassifica);
            // Any change of current row in the ranking recomputes that single combination and
            // refills the prediction grid.
            _gridClassifica.SelectionChanged += (_, _) => MostraCombinazioneSelezionata();
            _lblClassifica.Dock = DockStyle.Fill;
            _lblClassifica.Height = 74;
            _lblClassifica.Padding = new Padding(6, 6, 6, 0);
            _lblClassifica.Font = new Font(Font, FontStyle.Bold);
            _lblClassifica.Text = "Classifica delle combinazioni spia-ruota\r\n"
                + "(rendimento = vinto netto ÷ speso nella simulazione di gioco)";
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel1   // la finestra si allarga o restringe tutta dalla parte delle previsioni
            };
            split.Panel1.Controls.Add(_gridClassifica);
            var fasciaClassifica = new Panel { Dock = DockStyle.Right, Width = 136, Padding = new Padding(4, 12, 8, 12) };
            fasciaClassifica.Controls.Add(_btnEsportaClassifica);
            var barraClassifica = new Panel { Dock = DockStyle.Top, Height = 84 };
            barraClassifica.Controls.Add(_lblClassifica);
            barraClassifica.Controls.Add(fasciaClassifica);
            split.Panel1.Controls.Add(barraClassifica);
            _btnEsportaClassifica.Click += async (_, _) => await EsportaClassificaPdfAsync();
            split.Panel2.Controls.Add(_gridPrevisioni);
            split.Panel2.Controls.Add(barraPrevisioni);

            // Docking starts from the last added control: parametri takes the top edge, the
            // summary label sits below it, and the split container, added first, fills the rest.
            Controls.Add(split);
            Controls.Add(_lblRiepilogo);
            Controls.Add(parametri);
            // Enter presses the calculate button, which also cancels a running calculation because
            // the same button toggles.
            AcceptButton = _btnCalcola;

            // _annulla is non-null only between the start of a calculation and its finally block,
            // so the same button either starts a run or cancels the one in progress.
            _btnCalcola.Click += async (_, _) =>
            {
                if (_annulla != null)   // il pulsante diventa «Interrompi calcolo»
                    _annulla.Cancel();
                else
                    await CalcolaClassificaAsync();
            };
            _dtpDal.ValueChanged += (_, _) => AggiornaIntervallo();
            _dtpAl.ValueChanged += (_, _) => AggiornaIntervallo();
            // The interval label follows archive changes; the handler is removed on close so the
            // service stops calling into a disposed form.
            _servizio.ArchivioCambiato += OnArchivioCambiato;
            FormClosed += (_, _) =>
            {
                _servizio.ArchivioCambiato -= OnArchivioCambiato;
                _annulla?.Cancel();   // un eventuale calcolo in corso viene interrotto
            };
            // Order matters here. The full-archive dates are set first, then the controls are
            // bound and Ripristina runs, so anything it writes into them replaces those defaults.
            // The combination note is refreshed last so it matches the restored check boxes.
            Load += (_, _) =>
            {
                try { split.SplitterDistance = 780; }   // dopo Load la finestra ha dimensioni reali
                catch (InvalidOperationException) { /* larghezza ancora non utilizzabile per il divisore */ }
                ImpostaIntervalloCompleto();
                CollegaImpostazioni();
                _impostazioni.Ripristina();
                AggiornaNotaCombinazioni();
            };
            // A second FormClosed handler writes the current control values through Salva.
            FormClosed += (_, _) => _impostazioni.Salva();
        }

        #region Impostazioni persistenti

        /// <summary>
        /// Memorizza i parametri scelti: intervallo temporale, colpi, numeri, filtri, posizioni,
        /// puntate e opzioni della ricerca.
        /// </summary>
        private void CollegaImpostazioni()
        {
            // Binds the two date pickers with a provider that returns the date of the last draw,
            // or null when the archive is empty.
            _impostazioni.CollegaIntervallo(_dtpDal, _dtpAl, () => _servizio.Archivio.Estrazioni.Count != 0
                ? _servizio.Archivio.Estrazioni[_servizio.Archivio.Estrazioni.Count - 1].Data
                : default(DateTime?));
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
            _impostazioni.Collega("RuoteDiverse", _chkRuoteDiverse);
            _impostazioni.Collega("Famiglie", _chkFamiglie);
            _impostazioni.Collega("MinimeFamiglie", _nudMinimeFamiglie);
        }

        #endregion

        #region Parametri

        private Control CreaParametri()
        {
            // Fixed layout with absolute coordinates. Interval, forecast and stakes groups are
            // stacked on the left, the method group is in the middle and the ranking group with
            // the calculate button is on the right.
            var pannello = new Panel { Dock = DockStyle.Top, Height = 282 };

            // Intervallo di estrazioni da analizzare.
            var gruppoIntervallo = Gruppo(pannello, "Intervallo di estrazioni", 8, 4, 515, 76);
            Etichetta(gruppoIntervallo, "Dal", 12, 27);
            Posiziona(gruppoIntervallo, _dtpDal, 44, 23);
            Etichetta(gruppoIntervallo, "al", 158, 27);
            Posiziona(gruppoIntervallo, _dtpAl, 178, 23);
            var btnTutto = new Button { Text = "Tutto l'archivio", Size = new Size(110, 26) };
            btnTutto.Click += (_, _) => ImpostaIntervalloCompleto();
            Posiziona(gruppoIntervallo, btnTutto, 294, 22);
            Posiziona(gruppoIntervallo, _lblIntervallo, 12, 52);

            // Cosa indicare e verificare.
            var gruppoParametri = Gruppo(pannello, "Previsione e verifica", 8, 84, 515, 100);
            Etichetta(gruppoParametri, "Colpi", 12, 27);
            Posiziona(gruppoParametri, _nudColpi, 110, 23);
            Etichetta(gruppoParametri, "dopo la spia", 176, 27, true);
            Etichetta(gruppoParametri, "Previsione di", 288, 27);
            _cmbNumeriPrevisione.Items.AddRange(new object[] { "1 numero", "2 numeri", "3 numeri", "4 numeri" });
            _cmbNumeriPrevisione.SelectedIndex = 2;
            Posiziona(gruppoParametri, _cmbNumeriPrevisione, 380, 23);
            Etichetta(gruppoParametri, "Ultimi casi", 12, 61);
            Posiziona(gruppoParametri, _nudUltimiCasi, 110, 57);
            Etichetta(gruppoParametri, "(0 = tutti; limita solo la lista di destra)", 176, 61, true);
            // Il campione recente cambia i numeri giocati: si ricalcola la previsione, non la simulazione.
            _nudUltimiCasi.ValueChanged += (_, _) => MostraCombinazioneSelezionata();

            // Puntate per colpo della simulazione di gioco (ambata, ambo, terno).
            var gruppoPuntate = Gruppo(pannello, "Simulazione di gioco: puntate per colpo (€)", 8, 190, 515, 84);
            Etichetta(gruppoPuntate, "ambata", 12, 27);
            Posiziona(gruppoPuntate, _nudPuntataAmbata, 62, 23);
            Etichetta(gruppoPuntate, "ambo", 142, 27);
            Posiziona(gruppoPuntate, _nudPuntataAmbo, 182, 23);
            Etichetta(gruppoPuntate, "terno", 260, 27);
            Posiziona(gruppoPuntate, _nudPuntataTerno, 300, 23);
            Etichetta(gruppoPuntate, "si gioca fino alla prima vincita · vincite nette (ritenuta 8%)", 12, 57, true);
            // Con i risultati già calcolati le puntate si applicano subito, senza ricalcolare.
            foreach (var nud in new[] { _nudPuntataAmbata, _nudPuntataAmbo, _nudPuntataTerno })
                nud.ValueChanged += (_, _) =>
                {
                    // Before the first calculation there is no stored result and only the warning
                    // is refreshed. Afterwards the stored RisultatoSpia is redrawn with the new
                    // stakes, while the ranking keeps the order given by its own stakes.
                    if (_ultimoRisultato != null)
                        MostraPrevisioni(_ultimoRisultato);   // ricalcola Speso/Vincita/Esito con le nuove puntate
                    AggiornaAvvisoPuntate();
                };

            // Metodo di ricerca: tutte le spie e tutte le ruote (e la relativa previsione, se
            // richiesto), con la previsione sulla stessa ruota della spia oppure no.
            var gruppoMetodo = Gruppo(pannello, "Spia e ruote", 531, 4, 520, 270);
            Posiziona(gruppoMetodo,
                new Label { Text = "Spia e ruote non vanno indicate: il programma prova tutti i numeri da "
                        + "1 a 90 su ciascuna delle 11 ruote e cerca la "
                        + "combinazione che ha reso di più.",
                    AutoSize = false, Size = new Size(490, 36), ForeColor = SystemColors.GrayText },
                12, 22);
            Posiziona(gruppoMetodo,
                new Label { Text = "Ruota spia e ruota di gioco sono la stessa: se la spia esce su Bari, la previsione si gioca "
                        + "su Bari. Per giocare su una ruota diversa da quella della spia attivare l'opzione qui sotto.",
                    AutoSize = false, Size = new Size(490, 36), Font = new Font(Font, FontStyle.Bold) },
                12, 60);
            Etichetta(gruppoMetodo, "Mese spia", 12, 107);
            _cmbMese.Items.Add("Tutti");
            for (int m = 1; m <= 12; m++)
                _cmbMese.Items.Add(NomeMese(m));
            _cmbMese.SelectedIndex = 0;
            Posiziona(gruppoMetodo, _cmbMese, 92, 103);
            Etichetta(gruppoMetodo, "Estrazione", 222, 107);
            foreach (string voce in AnalisiSpia.VociEstrazioneDelMese)
                _cmbEstrazioneMese.Items.Add(voce);
            _cmbEstrazioneMese.SelectedIndex = 0;
            new ToolTip().SetToolTip(_cmbEstrazioneMese,
                "Considera solo le uscite della spia nella n-esima estrazione del mese, oppure nell'ultima del mese");
            Posiziona(gruppoMetodo, _cmbEstrazioneMese, 296, 103);
            Etichetta(gruppoMetodo, "Posizioni", 12, 140);
            Posiziona(gruppoMetodo, _posizioni, 92, 136);
            Posiziona(gruppoMetodo, _chkRuoteDiverse, 12, 166);
            _chkRuoteDiverse.CheckedChanged += (_, _) => AggiornaNotaCombinazioni();
            Posiziona(gruppoMetodo, _chkFamiglie, 250, 166);
            Etichetta(gruppoMetodo, "almeno", 400, 168);
            Posiziona(gruppoMetodo, _nudMinimeFamiglie, 448, 164);
            // Two CheckedChanged handlers run on this box: this one enables the family minimum
            // spinner, and the one added below refreshes the combination count.
            _chkFamiglie.CheckedChanged += (_, _) => _nudMinimeFamiglie.Enabled = _chkFamiglie.Checked;
            var suggerimento = new ToolTip();
            suggerimento.SetToolTip(_chkFamiglie,
                "Oltre ai 90 numeri prova come spia gemelli, decine, cadenze, figure, "
                + "quindicine, pari/dispari e bassi/alti");
            suggerimento.SetToolTip(_nudMinimeFamiglie, "Quanti numeri della famiglia devono uscire sulla stessa "
                + "ruota spia per considerare l'estrazione");
            _chkFamiglie.CheckedChanged += (_, _) => AggiornaNotaCombinazioni();
            Posiziona(gruppoMetodo, _lblCombinazioni, 30, 188);
            Posiziona(gruppoMetodo,
                new Label
                {
                    Text = "Classifica per rendimento (vinto netto ÷ speso con le puntate indicate): ambi e terni "
                        + "pagano più dell'ambata e quindi pesano di più. A parità di rendimento conta il saldo.",
                    AutoSize = false, Size = new Size(490, 40), ForeColor = SystemColors.GrayText
                },
                12, 226);

            var gruppoClassifica = Gruppo(pannello, "Classifica", 1059, 4, 320, 270);
            Etichetta(gruppoClassifica, "Minimo previsioni", 12, 27);
            // Only refilters and redraws the stored ranking; no new analysis runs.
            _nudMinimoPrevisioni.ValueChanged += (_, _) => MostraClassifica();
            Posiziona(gruppoClassifica, _nudMinimoPrevisioni, 130, 23);
            _lblNotaMinimo.Text = "Previsioni concluse necessarie per entrare in classifica: con pochi casi un buon risultato "
                + "può essere solo fortuna. Alzarlo (50-100) rende la classifica più affidabile; abbassarlo "
                + "serve per intervalli brevi o un solo mese. Effetto immediato, senza ricalcolare.";
            _lblNotaMinimo.ForeColor = SystemColors.GrayText;
            _lblNotaMinimo.Size = new Size(296, 96);
            Posiziona(gruppoClassifica, _lblNotaMinimo, 12, 55);
            var suggerimentoMinimo = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };
            const string testoMinimo = "Numero minimo di previsioni concluse (tutti i colpi trascorsi, o vinte prima) "
                + "per entrare in classifica.\n\nCon pochi casi un risultato può dipendere dal caso: 1 terno su 4 "
                + "previsioni sembra ottimo ma non è affidabile.\n• Valore alto (50-100): classifica più affidabile, "
                + "meno voci.\n• Valore basso (10-20): per intervalli brevi o un solo mese spia, dove i casi sono pochi.\n"
                + "• 0: nessun filtro.\n\nCambiando il valore la classifica si aggiorna subito, senza ricalcolare.";
            suggerimentoMinimo.SetToolTip(_nudMinimoPrevisioni, testoMinimo);
            suggerimentoMinimo.SetToolTip(_lblNotaMinimo, testoMinimo);
            _lblAvvisoPuntate.Size = new Size(296, 52);
            Posiziona(gruppoClassifica, _lblAvvisoPuntate, 12, 152);
            Posiziona(gruppoClassifica, _btnCalcola, 12, 206);

            return pannello;
        }

        /// <summary>Quante combinazioni spia/ruota/ruota-gioco verranno provate con le opzioni scelte.</summary>
        private void AggiornaNotaCombinazioni()
        {
            // Example: if CandidatiSpia.Codici returns 90 codes, the note reads 990 combinations
            // on the same wheel, or 10,890 with different wheels, which is why that mode is
            // described as about 11 times longer.
            int totale = NumeroCombinazioni(_chkRuoteDiverse.Checked, _chkFamiglie.Checked);
            int spie = CandidatiSpia.Codici(_chkFamiglie.Checked).Count;
            _lblCombinazioni.Text = _chkRuoteDiverse.Checked
                ? "Attiva: la spia si cerca su una ruota e la previsione si gioca su ciascuna delle 11 ruote " +
                  $"(stessa compresa). {totale:N0} combinazioni, calcolo circa 11 volte più lungo."
                : $"Non attiva: ruota spia = ruota di gioco. {totale:N0} combinazioni " +
                  $"({spie} {(_chkFamiglie.Checked ? "spie e famiglie" : "spie")} × 11 ruote).";
        }

        /// <summary>
        /// Count is candidate codes × 11 spy wheels × 11 play wheels, or × 1 when spy and play
        /// wheel coincide; it also sets the initial capacity of the combination list.
        /// </summary>
        private static int NumeroCombinazioni(bool ruoteDiverse, bool conFamiglie) =>
            CandidatiSpia.Codici(conFamiglie).Count * RuotaInfo.NumeroRuote * (ruoteDiverse ? RuotaInfo.NumeroRuote : 1);

        /// <summary>Puntate scelte dall'utente per la simulazione di gioco.</summary>
        private Puntate PuntateAttuali() => new()
        {
            Ambata = _nudPuntataAmbata.Value,
            Ambo = _nudPuntataAmbo.Value,
            Terno = _nudPuntataTerno.Value
        };

        /// <summary>Avverte quando le puntate sono cambiate dopo il calcolo: il rendimento mostrato è di una scala diversa.</summary>
        private void AggiornaAvvisoPuntate()
        {
            // Before any calculation _puntateClassifica is null, so no warning appears. Decimal
            // equality ignores trailing zeros, so 0.80 and 0.8 count as the same stake.
            var attuali = PuntateAttuali();
            bool diverse = _puntateClassifica != null &&
                (attuali.Ambata != _puntateClassifica.Ambata
                 || attuali.Ambo != _puntateClassifica.Ambo
                 || attuali.Terno != _puntateClassifica.Terno);
            _lblAvvisoPuntate.Text = diverse
                ? "Puntate cambiate dopo il calcolo: la lista di destra è aggiornata, per riordinare "
                    + "la classifica premere di nuovo «Calcola classifica»."
                : "";
        }

        /// <summary>
        /// Shared grid setup: read-only, one full row selected at a time, and columns filling the
        /// width by FillWeight. Single full-row selection is what lets CurrentRow.Tag identify the
        /// chosen combination.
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
            // L'intestazione va centrata insieme ai dati.
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Creates a group box at absolute coordinates and adds it to the parent before returning
        /// it, so callers can place children inside.
        /// </summary>
        private static GroupBox Gruppo(Control parent, string titolo, int left, int top, int width, int height)
        {
            var g = new GroupBox { Text = titolo, Left = left, Top = top, Size = new Size(width, height) };
            parent.Controls.Add(g);
            return g;
        }

        /// <summary>
        /// Auto-sized label at fixed coordinates; grigia switches it to the system grey text colour
        /// used for hints.
        /// </summary>
        private static Label Etichetta(Control parent, string testo, int left, int top, bool grigia = false)
        {
            var l = new Label { Text = testo, AutoSize = true, Left = left, Top = top };
            if (grigia)
                l.ForeColor = SystemColors.GrayText;
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Sets position only; the control keeps the size it was given at creation.
        /// </summary>
        private static void Posiziona(Control parent, Control c, int left, int top)
        {
            c.Left = left;
            c.Top = top;
            parent.Controls.Add(c);
        }

        #endregion

        #region Intervallo temporale

        /// <summary>
        /// Recounts the draws in the chosen range whenever the archive changes.
        /// </summary>
        private void OnArchivioCambiato(object? sender, EventArgs e)
        {
            AggiornaIntervallo();
        }

        /// <summary>
        /// Sets the pickers to the first and last draw. Each ValueChanged already triggers
        /// AggiornaIntervallo, and the explicit call also covers values that did not change. On an
        /// empty archive only the label is updated.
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
            _dtpAl.Value = estrazioni[estrazioni.Count - 1].Data;
            AggiornaIntervallo();
        }

        /// <summary>
        /// Works on dates only, dropping the time part. prima is the first draw on or after dal and
        /// ultima the last one on or before al, and the count is the span of IndiceAssoluto, e.g.
        /// indices 1200 to 1299 give 100 draws. When both dates fall in a gap with no draws, prima
        /// lies after ultima and the range is reported empty.
        /// </summary>
        private void AggiornaIntervallo()
        {
            var estrazioni = _servizio.Archivio.Estrazioni;
            DateTime dal = _dtpDal.Value.Date;
            DateTime al = _dtpAl.Value.Date;
            var prima = estrazioni.FirstOrDefault(e => e.Data >= dal);
            var ultima = estrazioni.LastOrDefault(e => e.Data <= al);

            if (estrazioni.Count == 0)
                _lblIntervallo.Text = "Archivio vuoto.";
            else if (dal > al)
                _lblIntervallo.Text = "La data iniziale è successiva a quella finale.";
            else if (prima == null || ultima == null || prima.IndiceAssoluto > ultima.IndiceAssoluto)
                _lblIntervallo.Text = "Nessuna estrazione nell'intervallo.";
            else
                _lblIntervallo.Text = $"{ultima.IndiceAssoluto - prima.IndiceAssoluto + 1:N0} estrazioni " +
                                      $"(indici {prima.IndiceAssoluto}-{ultima.IndiceAssoluto}, " +
                                      $"dal {prima.Data:dd/MM/yyyy} al {ultima.Data:dd/MM/yyyy})";
        }

        #endregion

        #region Calcolo

        /// <summary>
        /// Runs the whole ranking. It validates input, copies every control into locals and a
        /// closure, evaluates each combination in parallel on a worker task, and then stores the
        /// results and redraws. Fields change only after a complete run, so a cancelled or failed
        /// run leaves the previous ranking and its settings untouched.
        /// </summary>
        private async Task CalcolaClassificaAsync()
        {
            if (_dtpDal.Value.Date > _dtpAl.Value.Date)
            {
                MessageBox.Show(this, "La data iniziale è successiva a quella finale.",
                    "Parametri non validi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var puntate = PuntateAttuali();
            // All three stakes at zero would leave every Speso at zero, and MostraClassifica drops
            // rows with Speso 0, so the ranking would be empty.
            if (puntate.Ambata + puntate.Ambo + puntate.Terno == 0m)
            {
                MessageBox.Show(this, "Indicare almeno una puntata: la classifica si basa sulla simulazione di gioco.",
                    "Parametri non validi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DateTime dal = _dtpDal.Value.Date;
            DateTime al = _dtpAl.Value.Date;
            int colpi = (int)_nudColpi.Value;
            // Index 0 to 3 maps to 1 to 4 numbers.
            int numeriPrevisione = _cmbNumeriPrevisione.SelectedIndex + 1;
            // Index 0 means every month; 1 to 12 is the month itself.
            int mese = _cmbMese.SelectedIndex;
            int estrazioneDelMese = AnalisiSpia.EstrazioneDelMeseDaVoce(_cmbEstrazioneMese.SelectedIndex);
            IReadOnlyList<int> posizioni = _posizioni.Posizioni;
            bool ruoteDiverse = _chkRuoteDiverse.Checked;
            bool conFamiglie = _chkFamiglie.Checked;
            int minimeFamiglie = (int)_nudMinimeFamiglie.Value;
            // Ultimi casi: si applica solo alla combinazione selezionata (MostraCombinazioneSelezionata);
            // i calcoli della classifica usano il campione intero.
            var candidati = CandidatiSpia.Codici(conFamiglie);
            // Every value except the four arguments is captured now, so later edits to the
            // controls reach neither this run nor the detail view built from it. A plain number
            // gets SpieMinime 0, while a family code carries its name and the minimum chosen for
            // families.
            Func<int, Ruota, Ruota, int, ParametriSpia> parametri = (spia, ruotaSpia, ruotaGioco, ultimiCasi) => new()
            {
                Dal = dal,
                Al = al,
                RuoteSpia = new[] { ruotaSpia },
                RuoteGioco = new[] { ruotaGioco },
                Spie = CandidatiSpia.Spie(spia),
                NomeFamiglia = CandidatiSpia.Famiglia(spia)?.Nome,
                SpieMinime = CandidatiSpia.Famiglia(spia) != null ? minimeFamiglie : 0,
                Colpi = colpi,
                NumeriPrevisione = numeriPrevisione,
                UltimiCasi = ultimiCasi,
                Mese = mese,
                EstrazioneDelMese = estrazioneDelMese,
                PosizioniSpia = posizioni,
                QuantiNumeri = 10,
                ConservaSortite = false
            };

            // Combinazioni da provare: ogni possibile spia e, se richiesto, ogni possibile ruota di gioco.
            var combinazioni = new List<(int spia, Ruota ruotaSpia, Ruota ruotaGioco)>(
                NumeroCombinazioni(ruoteDiverse, conFamiglie));
            // Generation order is spy wheel, then play wheel, then spy code. righe keeps this
            // order by index, and MostraClassifica later reorders only a copy.
            var tutte = RuotaInfo.Tutte.ToArray();
            foreach (var ruotaSpia in tutte)
                foreach (var ruotaGioco in ruoteDiverse ? tutte : new[] { ruotaSpia })
                    foreach (int spia in candidati)
                        combinazioni.Add((spia, ruotaSpia, ruotaGioco));

            // Archive and draw list are taken once here and then read by every worker iteration
            // and by the stake simulation in RigaClassifica.Da.
            var archivio = _servizio.Archivio;
            var estrazioni = archivio.Estrazioni;   // per applicare le puntate scelte
            int totale = combinazioni.Count;
            var cronometro = Stopwatch.StartNew();
            // Annullabile in qualsiasi momento; al termine l'ultima classifica completa resta visibile.
            IProgress<int> progresso = new Progress<int>(n =>
            {
                // A Progress created here posts each report back to the UI thread. A late report
                // can arrive after the finally block, when _annulla is already null; it is then
                // ignored so it does not overwrite the final text.
                if (_annulla == null)   // calcolo già concluso: nessun aggiornamento residuo
                    return;
                // La stima del tempo residuo compare dopo i primi secondi di calcolo.
                string tempo = n > 0 && cronometro.Elapsed.TotalSeconds > 2
                    ? $" – circa {Math.Ceiling(cronometro.Elapsed.TotalSeconds * (totale - n) / n):N0} secondi al termine"
                    : "";
                // Remaining time scales elapsed time by the work left: after 4 s with 1,000 of
                // 10,000 done, 4 × 9,000 ÷ 1,000 gives 36 seconds. It is shown only after 2 s and
                // only with n above zero, which also avoids dividing by zero.
                _lblRiepilogo.Text = $"Calcolo della classifica in corso: {n:N0} combinazioni su {totale:N0}{tempo}...";
            });
            // _annulla is set before the first await; from here until finally, the calculate
            // button acts as cancel.
            _annulla = new CancellationTokenSource();
            var token = _annulla.Token;
            _btnCalcola.Text = "Interrompi calcolo";
            _btnEsportaPdf.Enabled = false;
            _btnEsportaClassifica.Enabled = false;
            // The two options that change the number of combinations stay locked until the run
            // ends.
            _chkRuoteDiverse.Enabled = false;
            _chkFamiglie.Enabled = false;
            // Shows 0 of the total at once, before the first 30 combinations are done.
            progresso.Report(0);
            // One slot per combination: each parallel iteration writes only its own index, so the
            // array needs no lock and keeps the generation order.
            var righe = new RigaClassifica[totale];

            try
            {
                // Task.Run keeps the UI thread free while the loop runs; the token goes both to
                // the task and to Parallel.For, so cancelling stops further iterations.
                await Task.Run(() =>
                {
                    int fatte = 0;
                    // Leaves one processor out of the loop but keeps at least one worker: 8
                    // processors give 7 parallel iterations, and 1 processor gives 1.
                    var opzioni = new ParallelOptions
                    {
                        CancellationToken = token,
                        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
                    };
                    Parallel.For(0, totale, opzioni, i =>
                    {
                        var (spia, ruotaSpia, ruotaGioco) = combinazioni[i];
                        // The ranking always runs with UltimiCasi 0, which is the whole sample of
                        // the interval.
                        var r = AnalisiSpia.Calcola(archivio, parametri(spia, ruotaSpia, ruotaGioco, 0));
                        righe[i] = RigaClassifica.Da(spia, ruotaSpia, ruotaGioco, r, estrazioni, puntate);
                        // Shared counter of finished iterations, kept exact across threads by
                        // Interlocked. Reporting only every 30th completion and the last one
                        // limits the posts to the UI thread.
                        int n = Interlocked.Increment(ref fatte);
                        if (n % 30 == 0 || n == totale)
                            progresso.Report(n);
                    });
                }, token);
            }
            catch (OperationCanceledException)
            {
                // Fields are untouched on this path, so the earlier ranking, its closure and its
                // stakes stay in use.
                _lblRiepilogo.Text = "Calcolo interrotto: la classifica precedente resta invariata.";
                return;
            }
            catch (Exception ex)
            {
                // A failure inside Parallel.For arrives wrapped in an AggregateException; only the
                // message of the first inner exception is shown.
                var errore = ex is AggregateException ag ? ag.Flatten().InnerExceptions[0] : ex;
                MessageBox.Show(this, errore.Message, "Calcolo non riuscito",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _lblRiepilogo.Text = "Calcolo non riuscito.";
                return;
            }
            finally
            {
                // Runs on every exit, cancel and failure included. The token source is released,
                // the button returns to calculate, and export buttons are re-enabled only if their
                // grids have rows. The IsDisposed check covers a window closed during the await.
                _annulla.Dispose();
                _annulla = null;
                _btnCalcola.Text = "Calcola classifica";
                _chkRuoteDiverse.Enabled = true;
                _chkFamiglie.Enabled = true;
                if (!IsDisposed)
                {
                    _btnEsportaPdf.Enabled = _gridPrevisioni.Rows.Count > 0;
                    _btnEsportaClassifica.Enabled = _gridClassifica.Rows.Count > 0;
                }
            }

            // If the window was closed while the run finished anyway, nothing is stored or drawn
            // on the disposed form.
            if (IsDisposed)
                return;

            // All run results are stored together, so MostraClassifica and
            // MostraCombinazioneSelezionata see one consistent set. The stakes just stored equal
            // the spinners, which clears the stake warning.
            _durataClassifica = cronometro.Elapsed;
            _parametriClassifica = parametri;
            _ultimaClassifica = righe.ToList();
            _puntateClassifica = puntate;
            _classificaRuoteDiverse = ruoteDiverse;
            _classificaConFamiglie = conFamiglie;
            _minimeFamiglieClassifica = minimeFamiglie;
            AggiornaAvvisoPuntate();
            MostraClassifica(daCalcolo: true);
        }

        /// <summary>Mostra la classifica dell'ultimo calcolo applicando i filtri di presentazione.</summary>
        private void MostraClassifica(bool daCalcolo = false)
        {
            // Nothing to show until a calculation has completed once.
            if (_ultimaClassifica == null || _parametriClassifica == null || _puntateClassifica == null)
                return;

            // A sample parameter set built with an arbitrary spy and wheel, used only to read
            // settings the closure shares across all combinations: month, draw of the month,
            // positions, draws and numbers.
            var parRuote = _parametriClassifica(1, Ruota.Bari, Ruota.Bari, 0);
            // Rows need at least one concluded prediction, at least minimo of them, and money
            // spent. They are ordered by rendimento, then saldo, then concluded count, then spy,
            // spy wheel and play wheel ascending, so ties always come out the same; e.g. two rows
            // at 120 % with saldo +50 and +30 list the +50 one first.
            int minimo = (int)_nudMinimoPrevisioni.Value;
            // Prima le combinazioni realmente verificabili (previsioni concluse), poi quelle con
            // rendimento indicativo e maggiore saldo netto (ambi e terni pesano di più dell'ambata).
            var classifica = _ultimaClassifica
                .Where(x => x.Concluse > 0 && x.Concluse >= minimo && x.Speso > 0)
                .OrderByDescending(x => x.Rendimento ?? -1)
                .ThenByDescending(x => x.Saldo)
                .ThenByDescending(x => x.Concluse)
                .ThenBy(x => x.Spia)
                .ThenBy(x => x.RuotaSpia)
                .ThenBy(x => x.RuotaGioco)
                .ToList();
            // trovate keeps the count before the cut to MassimoRigheClassifica rows, for the
            // excluded and truncated notes.
            int trovate = classifica.Count;
            if (classifica.Count > MassimoRigheClassifica)
                classifica.RemoveRange(MassimoRigheClassifica, classifica.Count - MassimoRigheClassifica);

            // Con le ruote diverse la tabella mostra due colonne per la ruota: spia e gioco non coincidono.
            _gridClassifica.Columns["ruotaSpia"].HeaderText = _classificaRuoteDiverse ? "Ruota spia" : "Ruota spia e gioco";
            // Widths depend on whether the stored run used different wheels. Without that option
            // the play-wheel column is hidden, since each combination then has the play wheel
            // equal to the spy wheel.
            _gridClassifica.Columns["ruotaSpia"].FillWeight = _classificaRuoteDiverse ? 100 : 120;
            _gridClassifica.Columns["ruotaGioco"].FillWeight = 100;   // stesso spazio per le due ruote
            foreach (string nome in new[] { "copertura", "ambo", "terno" })
                _gridClassifica.Columns[nome].FillWeight = _classificaRuoteDiverse ? 75 : 100;   // più spazio ai dati economici
            _gridClassifica.Columns["saldo"].FillWeight = _classificaRuoteDiverse ? 115 : 95;   // importi a 6 cifre
            _gridClassifica.Columns["ruotaGioco"].Visible = _classificaRuoteDiverse;

            // Rows are built in a list and added in one AddRange call; each row's Tag holds its
            // RigaClassifica for MostraCombinazioneSelezionata.
            var righe = new List<DataGridViewRow>(classifica.Count);
            int pos = 0;
            foreach (var x in classifica)
            {
                pos++;
                var riga = new DataGridViewRow { Tag = x };
                // Values follow the column order added in the constructor; rendimento is rounded
                // to a whole percent, e.g. 123.6 shows as "124 %".
                riga.CreateCells(_gridClassifica,
                    pos,
                    CandidatiSpia.Nome(x.Spia),
                    x.RuotaSpia.ToString(),
                    x.RuotaGioco.ToString(),
                    x.Concluse,
                    Pct(x.Copertura),
                    Pct(x.PercAmbo),
                    Pct(x.PercTerno),
                    Euro(x.Speso),
                    Euro(x.Vinto),
                    Segno(x.Saldo),
                    x.Rendimento == null ? "-" : x.Rendimento.Value.ToString("0", Italiano) + " %",
                    x.InGioco);
                // Saldo and rendimento share one colour: green when vinto is at least speso, which
                // with Speso above zero is exactly when rendimento is at least 100 %.
                Color coloreSaldo = x.Saldo >= 0 ? Color.DarkGreen : Color.DarkRed;
                riga.Cells[10].Style.ForeColor = coloreSaldo;   // saldo
                riga.Cells[11].Style.ForeColor = coloreSaldo;   // rendimento
                // In gioco costa denaro non ancora vinto: va evidenziata (blu, come le previsioni in corso).
                if (x.InGioco.Length > 0)
                    riga.Cells[12].Style.ForeColor = Color.MediumBlue;
                righe.Add(riga);
            }

            // Builds the filter text from the shared settings; Mese 0, EstrazioneDelMese 0 and
            // null positions add nothing.
            string dove = parRuote.Mese != 0 ? ", solo uscite di " + NomeMese(parRuote.Mese).ToLower(Italiano) : "";
            if (parRuote.EstrazioneDelMese != 0)
                dove += ", solo nella " + AnalisiSpia.NomeEstrazioneDelMese(parRuote.EstrazioneDelMese);
            if (parRuote.PosizioniSpia != null)
                dove += ", " + AnalisiSpia.DescrizionePosizioni(parRuote.PosizioniSpia);
            string tipo = _classificaRuoteDiverse
                ? "ruota spia e ruota di gioco anche diverse"
                : "ruota di gioco = ruota spia";
            if (_classificaConFamiglie)
                tipo += $", con le famiglie (almeno {_minimeFamiglieClassifica} numeri sulla ruota spia)";
            // Con le famiglie compare un nome invece del numero della spia: la colonna si allarga.
            _gridClassifica.Columns["spia"].FillWeight = _classificaConFamiglie ? 120 : 50;
            // Math.Max(1, minimo) is used because rows without any concluded prediction are
            // dropped even when the minimum is 0.
            string nascosti = trovate < _ultimaClassifica.Count
                ? $"  Escluse {_ultimaClassifica.Count - trovate:N0} combinazioni con meno di " +
                  $"{Math.Max(1, minimo)} previsioni concluse."
                : "";
            string troncata = trovate > MassimoRigheClassifica
                ? $"  Mostrate le prime {MassimoRigheClassifica:N0} di {trovate:N0}."
                : "";
            _lblClassifica.Text = $"Classifica di {_ultimaClassifica.Count:N0} combinazioni ({tipo}), {parRuote.Colpi} colpi, " +
                                  $"previsione di {parRuote.NumeriPrevisione} " +
                                  $"{(parRuote.NumeriPrevisione == 1 ? "numero" : "numeri")}{dove}; " +
                                  $"calcolata in {_durataClassifica.TotalSeconds:0.0} s.\r\n" +
                                  $"Rendimento = vinto netto ÷ speso (oltre 100 % in guadagno), puntate ambata " +
                                  $"{Euro(_puntateClassifica.Ambata)}, ambo {Euro(_puntateClassifica.Ambo)}, " +
                                  $"terno {Euro(_puntateClassifica.Terno)}." + nascosti + troncata +
                                  (trovate == 0 ? "\r\nNessuna combinazione raggiunge il minimo di previsioni concluse: abbassare «Minimo previsioni»." : "");
            // The heading turns red when the filter leaves no rows.
            _lblClassifica.ForeColor = trovate == 0 ? Color.DarkRed : SystemColors.ControlText;

            _gridClassifica.Rows.Clear();
            _gridClassifica.Rows.AddRange(righe.ToArray());
            _btnEsportaClassifica.Enabled = righe.Count > 0;
            // Row 0 becomes current and selected, which may raise SelectionChanged;
            // MostraCombinazioneSelezionata is also called explicitly below for the case where the
            // selection stays on the same row.
            if (_gridClassifica.Rows.Count > 0)
            {
                _gridClassifica.CurrentCell = _gridClassifica.Rows[0].Cells[0];
                _gridClassifica.Rows[0].Selected = true;
                if (daCalcolo)
                    _gridClassifica.Focus();   // il calcolo riuscito trasferisce il focus al risultato
            }
            else
            {
                // Empty ranking: the prediction grid, the stored result and both labels are
                // cleared, so the right side does not show a combination that is no longer listed.
                _gridPrevisioni.Rows.Clear();
                _ultimoRisultato = null;
                _lblPrevisioni.Text = "";
                _lblRiepilogo.Text = "Nessuna combinazione in classifica con le impostazioni attuali.";
                _btnEsportaPdf.Enabled = false;
                return;    // la selezione non cambia: SelectionChanged non scatta da solo
            }
            MostraCombinazioneSelezionata();   // una nuova classifica può lasciare la stessa selezione
        }

        /// <summary>
        /// Recomputes one combination on the UI thread with the stored closure and the current
        /// Ultimi casi value, then hands the result to MostraRisultato. It does nothing before the
        /// first calculation or when no row is current; errors go to a message box and leave the
        /// previous lists in place.
        /// </summary>
        private void MostraCombinazioneSelezionata()
        {
            if (_parametriClassifica == null)
                return;
            var x = _gridClassifica.CurrentRow?.Tag as RigaClassifica;
            if (x == null)
                return;
            try
            {
                // The analysis runs synchronously, so the wait cursor stays until finally restores
                // it.
                Cursor.Current = Cursors.WaitCursor;
                MostraRisultato(AnalisiSpia.Calcola(_servizio.Archivio,
                    _parametriClassifica(x.Spia, x.RuotaSpia, x.RuotaGioco, (int)_nudUltimiCasi.Value)));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Analisi non riuscita",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>Riga della classifica con il rendimento delle spie nello stesso intervallo e con le stesse puntate.</summary>
        private sealed class RigaClassifica
        {
            /// <summary>
            /// Hit counters cover concluded predictions only; money covers concluded predictions
            /// plus open ones already won. Da fills all of them.
            /// </summary>
            public int Spia;
            public Ruota RuotaSpia;   // ruota su cui si attende la spia
            public Ruota RuotaGioco;  // ruota su cui si gioca la previsione (di solito = RuotaSpia)
            public int Concluse;
            public int ConAmbata;
            public int ConAmbo;
            public int ConTerno;
            public decimal Speso;
            public decimal Vinto;
            /// <summary>
            /// Saldo is Vinto − Speso, and Rendimento is Vinto ÷ Speso × 100: 12 won on 10 spent
            /// gives 120 % and saldo +2. Rendimento is null when nothing was spent.
            /// </summary>
            public decimal Saldo => Vinto - Speso;
            public double? Rendimento => Speso == 0 ? null : (double)(Vinto / Speso) * 100d;
            /// <summary>
            /// Shares over concluded predictions: 10 with an ambo out of 40 gives 25 %. Each share
            /// is null when no prediction has concluded.
            /// </summary>
            public double? Copertura => Concluse == 0 ? null : 100d * ConAmbata / Concluse;
            public double? PercAmbo => Concluse == 0 ? null : 100d * ConAmbo / Concluse;
            public double? PercTerno => Concluse == 0 ? null : 100d * ConTerno / Concluse;
            public string InGioco = "";                              // valorizzata in Da

            /// <summary>
            /// Gioco e contatori della riga. La previsione in corso non fa statistica e il suo
            /// gioco conta solo se è già vincente.
            /// </summary>
            public static RigaClassifica Da(int spia, Ruota ruotaSpia, Ruota ruotaGioco, RisultatoSpia r, IReadOnlyList<Estrazione> estrazioni, Puntate puntate)
            {
                // Builds a row from one analysis result. Invalid predictions are skipped,
                // concluded ones feed the counters, and each prediction is simulated with the
                // chosen stakes. Spend and win count only for concluded or already won
                // predictions, so an open losing prediction adds no loss yet; a null simulation
                // adds nothing.
                var riga = new RigaClassifica { Spia = spia, RuotaSpia = ruotaSpia, RuotaGioco = ruotaGioco };
                foreach (var p in r.Previsioni)
                {
                    if (!p.Valida)   // storico insufficiente: nessuna previsione
                        continue;
                    if (!p.InCorso)
                    {
                        riga.Concluse++;
                        if (p.Ambate > 0)
                            riga.ConAmbata++;
                        if (p.Ambi > 0)
                            riga.ConAmbo++;
                        if (p.Terni > 0)
                            riga.ConTerno++;
                    }

                    var esito = SimulazioneGioco.Simula(estrazioni, p, puntate);
                    if (esito != null && (esito.Vinto || !p.InCorso))
                    {
                        riga.Speso += esito.Spesa;
                        riga.Vinto += esito.Vincita;
                    }
                }
                // InGioco holds the numbers of the last prediction when it is valid and still
                // open, and is empty otherwise; MostraClassifica uses it to decide the blue
                // highlight.
                var ultima = r.Previsioni.LastOrDefault();
                riga.InGioco = ultima is { Valida: true, InCorso: true } ? ultima.NumeriTesto : "";
                return riga;
            }
        }

        /// <summary>
        /// One decimal with the Italian separator, or "-" when there is no value.
        /// </summary>
        private static string Pct(double? v) => v == null ? "-" : v.Value.ToString("0.0", Italiano) + " %";

        /// <summary>
        /// Two decimals with thousands separator, e.g. 1234.5 gives "€ 1.234,50".
        /// </summary>
        private static string Euro(decimal importo) => "€ " + importo.ToString("N2", Italiano);

        /// <summary>
        /// Sign before the symbol, e.g. -12.5 gives "-€ 12,50" and 0 gives "+€ 0,00".
        /// </summary>
        private static string Segno(decimal s) => (s >= 0 ? "+" : "-") + Euro(Math.Abs(s));

        /// <summary>Colpo, ruota e data di un esito per la tabella previsioni.</summary>
        private static string TestoEsito(Esito? e) =>
            e == null ? "" : $"{e.Colpo}° colpo  {e.Ruota.Codice()}  {e.Data:dd/MM/yy}";

        #endregion

        #region Esportazione PDF

        /// <summary>Esporta in PDF la classifica della ricerca.</summary>
        private Task EsportaClassificaPdfAsync()
        {
            // PDF header: the interval line first, then each non-empty line of the ranking
            // heading.
            var intestazione = new List<string> { "Estrazioni analizzate: " + _lblIntervallo.Text };
            intestazione.AddRange(_lblClassifica.Text.Split(new[] { "\r\n", "\n" },
                StringSplitOptions.RemoveEmptyEntries));
            return EsportaGrigliaPdfAsync(_gridClassifica, _btnEsportaClassifica,
                "SuperSpia - Classifica spia e ruota ottimale",
                $"SuperSpia_classifica_spia_ruota_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                intestazione);
        }

        /// <summary>
        /// Export flow: check that PDF printing is available, ask for a path, disable the button,
        /// write the grid and wait for the file. Every exit from the try block, early returns
        /// included, passes through finally, which re-enables the button when the grid has rows.
        /// Only a created file leads to the offer to open it.
        /// </summary>
        private async Task EsportaGrigliaPdfAsync(DataGridView griglia, Button pulsante, string titolo,
            string nomeFile, IReadOnlyList<string> intestazione)
        {
            if (!EsportazionePdf.Disponibile)
            {
                MessageBox.Show(this, "Per esportare in PDF serve la stampante \"Microsoft Print to PDF\" di Windows, "
                        + "che su questo PC non risulta installata.\n\nSi può aggiungere da "
                        + "Impostazioni > Dispositivi > Stampanti e scanner.",
                    "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string percorso;
            using (var dialogo = new SaveFileDialog
            {
                Title = "Esporta in PDF",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = nomeFile
            })
            {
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
                    EsportazionePdf.Esporta(percorso, titolo, intestazione, griglia);
                    // The outcome is decided by the result of AttendiFileAsync: false gives the
                    // timeout warning and no offer to open the file.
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
                pulsante.Enabled = griglia.Rows.Count > 0;
            }

            if (MessageBox.Show(this, $"PDF creato:\n{percorso}\n\nAprirlo adesso?", "Esporta PDF",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // On .NET Framework, Process.Start with a file path opens it with the program
                // associated with its extension; any failure is reported in a message box.
                try { Process.Start(percorso); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Impossibile aprire il file:\n" + ex.Message,
                        "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Same flow as EsportaGrigliaPdfAsync but for the prediction grid, with its own default
        /// file name and a header built from three labels.
        /// </summary>
        private async Task EsportaPdfAsync()
        {
            if (!EsportazionePdf.Disponibile)
            {
                MessageBox.Show(this, "Per esportare in PDF serve la stampante \"Microsoft Print to PDF\" di Windows, "
                        + "che su questo PC non risulta installata.\n\nSi può aggiungere da "
                        + "Impostazioni > Dispositivi > Stampanti e scanner.",
                    "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string percorso;
            using (var dialogo = new SaveFileDialog
            {
                Title = "Esporta risultati in PDF",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = $"SuperSpia_spia_ruota_ottimale_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            })
            {
                if (dialogo.ShowDialog(this) != DialogResult.OK)
                    return;
                percorso = dialogo.FileName;
            }

            // Header lines: the interval, then each non-empty line of the summary label and of the
            // statistics label.
            var intestazione = new List<string> { "Estrazioni analizzate: " + _lblIntervallo.Text };
            intestazione.AddRange(_lblRiepilogo.Text.Split(new[] { "\r\n", "\n" },
                StringSplitOptions.RemoveEmptyEntries));
            intestazione.AddRange(_lblPrevisioni.Text.Split(new[] { "\r\n", "\n" },
                StringSplitOptions.RemoveEmptyEntries));

            _btnEsportaPdf.Enabled = false;
            try
            {
                bool creato;
                using (new CursoreAttesa())
                {
                    EsportazionePdf.Esporta(percorso,
                        "SuperSpia - Ricerca spia e ruota ottimale",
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
                _btnEsportaPdf.Enabled = _gridPrevisioni.Rows.Count > 0;
            }

            if (MessageBox.Show(this, $"PDF creato:\n{percorso}\n\nAprirlo adesso?", "Esporta PDF",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try { Process.Start(percorso); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Impossibile aprire il file:\n" + ex.Message,
                        "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        #endregion

        #region Presentazione spia

        /// <summary>
        /// Takes a month from 1 to 12. Italian month names are lower case, so the first letter is
        /// raised, e.g. "gennaio" becomes "Gennaio".
        /// </summary>
        private static string NomeMese(int mese)
        {
            string nome = Italiano.DateTimeFormat.GetMonthName(mese);
            return char.ToUpper(nome[0], Italiano) + nome.Substring(1);
        }

        /// <summary>
        /// A list of 11 wheels reads as "tutte le ruote"; otherwise the wheel codes are listed,
        /// comma separated.
        /// </summary>
        private static string RuoteTesto(IReadOnlyList<Ruota> ruote) =>
            ruote.Count == RuotaInfo.NumeroRuote
                ? "tutte le ruote"
                : string.Join(", ", ruote.Select(x => x.Codice()));

        /// <summary>
        /// Writes the description of one analysis into the summary label, then fills the prediction
        /// list. A family shows its name and minimum; a spy list shows two-digit numbers joined by
        /// dashes, e.g. 7 and 45 give "07-45".
        /// </summary>
        private void MostraRisultato(RisultatoSpia r)
        {
            ParametriSpia p = r.Parametri;
            string titolo = p.NomeFamiglia != null
                ? $"Spie della famiglia «{p.NomeFamiglia}» (almeno {p.SpieMinime} sulla stessa ruota)"
                : "Spia " + string.Join("-", p.Spie.Select(n => n.ToString("00")));
            // Each active filter adds a clause; month 0, draw of the month 0, null positions and
            // UltimiCasi 0 add none.
            string filtri = "";
            if (p.Mese != 0)
                filtri += ", solo uscite di " + NomeMese(p.Mese).ToLower(Italiano);
            if (p.EstrazioneDelMese != 0)
                filtri += ", solo nella " + AnalisiSpia.NomeEstrazioneDelMese(p.EstrazioneDelMese);
            if (p.PosizioniSpia != null)
                filtri += ", " + AnalisiSpia.DescrizionePosizioni(p.PosizioniSpia);
            if (p.UltimiCasi > 0)
                filtri += $", solo le ultime {p.UltimiCasi} uscite della spia";
            string testo = $"{titolo}{filtri} su {RuoteTesto(p.RuoteSpia)}, gioco su {RuoteTesto(p.RuoteGioco)}: " +
                           $"{r.Eventi.Count:N0} uscite in {r.EstrazioniNellIntervallo:N0} estrazioni " +
                           $"({r.EventiCompleti:N0} con tutti i {p.Colpi} colpi disponibili).";
            // When the spy's last appearance has not used all its draws yet, a second line tells
            // how many have passed.
            var incorso = r.EventoInCorso;
            if (incorso != null)
                testo += $"\r\nUltima uscita della spia il {incorso.Estrazione.Data:dd/MM/yyyy} ({incorso.SpieUsciteTesto}): " +
                         $"trascorsi {incorso.ColpiEsaminati} colpi su {p.Colpi}, ancora in gioco.";
            _lblRiepilogo.Text = testo;
            MostraPrevisioni(r);
        }

        /// <summary>
        /// Mostra le previsioni della spia selezionata con <b>verifica colpo per colpo</b> e
        /// simulazione di gioco: ogni riga riporta il colpo e la ruota in cui sono usciti per la
        /// prima volta ambata, ambo e terno. La previsione in corso non fa statistica e
        /// compare in cima alla lista con il testo in blu.
        /// </summary>
        private void MostraPrevisioni(RisultatoSpia r)
        {
            // Stored so that a stake change can redraw this list from the same result without a
            // new analysis.
            _ultimoRisultato = r;   // riusato per ricalcolare la simulazione al variare delle puntate
            int colpi = r.Parametri.Colpi;
            var righe = new List<DataGridViewRow>(r.Previsioni.Count);
            var puntate = PuntateAttuali();
            var estrazioni = _servizio.Archivio.Estrazioni;
            decimal speso = 0m, vinto = 0m;
            int giocate = 0;
            // Le previsioni nuove sono in cima alla lista: l'ultima spia si vede subito.
            foreach (var p in r.Previsioni.AsEnumerable().Reverse())
            {
                // The outcome shows only the best hit, checked from terno down, and an invalid
                // prediction is reported before anything else; e.g. 2 ambate and 1 ambo reads
                // "Ambo". An open prediction adds the draws passed, e.g. "(in corso 5/13)".
                string esito = !p.Valida ? "storico insufficiente"
                    : p.Terni > 0 ? "Terno"
                    : p.Ambi > 0 ? "Ambo"
                    : p.Ambate > 0 ? "Ambata"
                    : p.InCorso ? "in attesa"
                    : "Negativo";
                if (p.Valida && p.InCorso)
                    esito += $" (in corso {p.Evento.ColpiEsaminati}/{colpi})";

                // Totals count a game only when it has won or has concluded, which is the same
                // rule RigaClassifica.Da applies to the ranking.
                var esitoGioco = SimulazioneGioco.Simula(estrazioni, p, puntate);
                bool conVincita = esitoGioco != null && (esitoGioco.Vinto || !p.InCorso);
                if (conVincita)
                {
                    speso += esitoGioco!.Spesa;
                    vinto += esitoGioco.Vincita;
                    giocate++;
                }
                // Win column: empty without a simulation, the amount when won, "-" while still
                // open, and "€ 0,00" for a concluded loss.
                string spesa = esitoGioco == null ? "" : Euro(esitoGioco.Spesa);
                string vincita = esitoGioco == null
                    ? "" : esitoGioco.Vinto ? Euro(esitoGioco.Vincita) : p.InCorso ? "-" : Euro(0);

                var riga = new DataGridViewRow();
                riga.CreateCells(_gridPrevisioni,
                    p.Evento.Estrazione.Data.ToString("dd/MM/yyyy"),
                    p.Evento.SpieUsciteTesto,
                    p.Valida ? p.NumeriTesto : "-",
                    p.Evento.ColpiEsaminati,
                    p.Valida ? p.Ambate : (object)"",
                    p.Valida ? p.Ambi : (object)"",
                    p.Valida ? p.Terni : (object)"",
                    TestoEsito(p.PrimaAmbata),
                    TestoEsito(p.PrimoAmbo),
                    TestoEsito(p.PrimoTerno),
                    spesa,
                    vincita,
                    esito);
                // Background by best hit; the text is grey for an invalid prediction and blue for
                // the one still in play.
                if (p.Terni > 0)
                    riga.DefaultCellStyle.BackColor = ColoreTerno;
                else if (p.Ambi > 0)
                    riga.DefaultCellStyle.BackColor = ColoreAmbo;
                else if (p.Ambate > 0)
                    riga.DefaultCellStyle.BackColor = ColoreAmbata;
                if (!p.Valida)
                    riga.DefaultCellStyle.ForeColor = SystemColors.GrayText;
                else if (p.InCorso)
                    riga.DefaultCellStyle.ForeColor = Color.MediumBlue;   // in attesa dei colpi e già giocata
                righe.Add(riga);
            }

            _gridPrevisioni.Rows.Clear();
            _gridPrevisioni.Rows.AddRange(righe.ToArray());
            // Dopo il ricalcolo la griglia non seleziona righe: ripartire dall'alto.
            _gridPrevisioni.ClearSelection();
            if (_gridPrevisioni.Rows.Count > 0)
            {
                // Setting the first displayed row can throw while the grid cannot scroll yet; the
                // exception is ignored and the view stays where it is.
                try
                {
                    _gridPrevisioni.FirstDisplayedScrollingRowIndex = 0;
                }
                catch (InvalidOperationException)
                {
                    // La griglia non può ancora scorrere: si resta in cima.
                }
            }

            // Statistics use valid concluded predictions only, e.g. 10 ambo cases out of 40 give
            // "25,0 %"; the local Pct takes counts and returns "-" when n is 0.
            var validi = r.Previsioni.Where(p => p.Valida && !p.InCorso).ToList();
            int n = validi.Count;
            int conAmbata = validi.Count(p => p.Ambate > 0);
            int conAmbo = validi.Count(p => p.Ambi > 0);
            int conTerno = validi.Count(p => p.Terni > 0);
            string Pct(int x) => n == 0 ? "-" : (100d * x / n).ToString("0.0", Italiano) + " %";
            string testo = $"Previsioni concluse: {n:N0}.  Con almeno un'ambata: {conAmbata:N0} ({Pct(conAmbata)})" +
                        $"  –  con ambo: {conAmbo:N0} ({Pct(conAmbo)})  –  con terno: {conTerno:N0} ({Pct(conTerno)}).\r\n" +
                        $"Totale sortiti entro {colpi} colpi: {validi.Sum(p => p.Ambate):N0} ambate, " +
                        $"{validi.Sum(p => p.Ambi):N0} ambi, {validi.Sum(p => p.Terni):N0} terni.";
            decimal saldo = vinto - speso;
            // Rendimento is omitted when nothing was spent, which avoids dividing by zero.
            string rend = speso == 0 ? "" : ", rendimento " + (vinto / speso * 100).ToString("0", Italiano) + " %";
            testo += $"\r\nSimulazione di gioco ({giocate:N0} giocate concluse): speso {Euro(speso)}, " +
                  $"vinto {Euro(vinto)} netti, saldo {(saldo >= 0 ? "+" : "-")}{Euro(Math.Abs(saldo))}{rend}.";
            var ultima = r.Previsioni.LastOrDefault();
            if (ultima is { Valida: true, InCorso: true })
                testo += "\r\nPrevisione in gioco: " + ultima.NumeriTesto + " su " + RuoteTesto(ultima.RuoteGioco) +
                      $" (spia del {ultima.Evento.Estrazione.Data:dd/MM/yyyy}, trascorsi {ultima.Evento.ColpiEsaminati} " +
                      $"colpi su {colpi}).";
            _lblPrevisioni.Text = testo;
            // Export stays disabled while a calculation runs, shown by _annulla being non-null,
            // even when the list has rows.
            _btnEsportaPdf.Enabled = _annulla == null && _gridPrevisioni.Rows.Count > 0;
        }

        #endregion
    }
}
