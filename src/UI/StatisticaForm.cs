/*
 * Collects the settings for a spy-number analysis, runs AnalisiSpia.Calcola on the archive and
 * shows each forecast with its later outcome, hit rates and a betting simulation. The constructor
 * lays out a parameter panel, two text labels and a grid. Load sets the dates to the whole
 * archive, binds the controls to ImpostazioniModulo and restores the saved values, which are saved
 * again on close. Calcola validates the inputs, builds a ParametriSpia and passes the result to
 * MostraRisultato, which writes the summary and then calls MostraPrevisioni to fill the grid.
 * _ultimoRisultato keeps the last result, so a stake change redraws the grid and the balance
 * without running the analysis again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SuperSpia.Analisi;
using SuperSpia.Data;
using SuperSpia.Model;

namespace SuperSpia.UI
{
    /// <summary>
    /// Analisi delle spie e previsioni sui numeri: come reagiscono gli altri numeri sulle
    /// ruote scelte quando escono una o più spie.
    /// </summary>
    public sealed class StatisticaForm : Form
    {
        /// <summary>
        /// Italian culture used for month names and for the number format of percentages and euro
        /// amounts, so decimals use a comma, as in 35,0 % and € 1.234,50.
        /// </summary>
        private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");
        /// <summary>
        /// Row background colours, darkest for terno and lightest for ambata; MostraPrevisioni
        /// paints each row with the colour of its best hit only.
        /// </summary>
        private static readonly Color ColoreTerno = Color.FromArgb(150, 220, 160);
        private static readonly Color ColoreAmbo = Color.FromArgb(200, 238, 205);
        private static readonly Color ColoreAmbata = Color.FromArgb(236, 248, 238);

        /// <summary>
        /// Always the first entry of _cmbFamiglia. Because it is a string, SelectedItem as
        /// FamigliaNumeri gives null for it, and every method here treats that null as manual entry
        /// from the five _spie pickers.
        /// </summary>
        private const string InserimentoManuale = "Inserite a mano";

        private readonly ArchivioService _servizio;

        private readonly DateTimePicker _dtpDal = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 105 };
        private readonly DateTimePicker _dtpAl = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 105 };
        private readonly Label _lblIntervallo = new Label { AutoSize = true };

        private readonly CheckedListBox _lstRuoteSpia = new CheckedListBox();
        private readonly CheckedListBox _lstRuoteGioco = new CheckedListBox();

        /// <summary>
        /// Filled in CreaParametri with five pickers ranging from 0 to 90; 0 marks an unused slot,
        /// and Calcola drops it.
        /// </summary>
        private readonly NumericUpDown[] _spie = new NumericUpDown[AnalisiSpia.MassimoSpie];
        private readonly ComboBox _cmbFamiglia = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 228,
            MaxDropDownItems = 20
        };
        /// <summary>
        /// Shows the numbers of the chosen family in place of the five pickers; CambiaFamiglia
        /// switches which of the two is visible.
        /// </summary>
        private readonly Label _lblFamiglia = new Label { AutoSize = false, Size = new Size(232, 20), AutoEllipsis = true, Visible = false };
        /// <summary>
        /// Maximum starts at 1 and is moved by AggiornaSpieMinime to the number of spies entered or
        /// to the family size, so the value cannot ask for more spies than exist.
        /// </summary>
        private readonly NumericUpDown _nudSpieMinime = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 1,
            Value = 1,
            Width = 42,
            TextAlign = HorizontalAlignment.Center
        };
        private readonly ToolTip _suggerimenti = new ToolTip();
        /// <summary>
        /// Holds the control values for the "AnalisiSpia" module; CollegaImpostazioni attaches the
        /// controls, and Ripristina and Salva read and write them.
        /// </summary>
        private readonly ImpostazioniModulo _impostazioni = new ImpostazioniModulo("AnalisiSpia");

        /// <summary>
        /// Registers every parameter control with _impostazioni under a fixed key. It runs on Load
        /// after ImpostaIntervalloCompleto and before Ripristina, so restored values replace the
        /// defaults set up to that point.
        /// </summary>
        private void CollegaImpostazioni()
        {
            // The date pair gets a function that returns the date of the last draw in the archive
            // list, or null when the archive is empty.
            _impostazioni.CollegaIntervallo(_dtpDal, _dtpAl, () =>
                _servizio.Archivio.Estrazioni.Count == 0 ? new DateTime?() : _servizio.Archivio.Estrazioni[_servizio.Archivio.Estrazioni.Count - 1].Data);
            _impostazioni.Collega("RuoteGioco", _lstRuoteGioco);
            _impostazioni.Collega("RuoteSpia", _lstRuoteSpia);
            _impostazioni.Collega("Colpi", _nudColpi);
            _impostazioni.Collega("UltimiCasi", _nudUltimiCasi);
            _impostazioni.Collega("NumeriPrevisione", _cmbNumeriPrevisione);
            _impostazioni.Collega("Famiglia", _cmbFamiglia);
            // Keys Spia1 to Spia5 follow the order of the pickers.
            for (int i = 0; i < _spie.Length; i++) _impostazioni.Collega("Spia" + (i + 1), _spie[i]);
            // The two radio buttons share one key for the same-wheel choice.
            _impostazioni.Collega("SpieStessaRuota", _rbStessaRuota, _rbRuoteDiverse);
            _impostazioni.Collega("SpieMinime", _nudSpieMinime);
            _impostazioni.Collega("Mese", _cmbMese);
            _impostazioni.Collega("EstrazioneDelMese", _cmbEstrazioneMese);
            _impostazioni.Collega("Posizioni", _posizioni);
            _impostazioni.Collega("PuntataAmbata", _nudPuntataAmbata);
            _impostazioni.Collega("PuntataAmbo", _nudPuntataAmbo);
            _impostazioni.Collega("PuntataTerno", _nudPuntataTerno);
        }

        /// <summary>
        /// Number of draws after each spy exit in which the forecast is checked; default 13, range
        /// 1 to 500.
        /// </summary>
        private readonly NumericUpDown _nudColpi = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 500,
            Value = 13,
            Width = 60
        };

        private readonly RadioButton _rbStessaRuota = new RadioButton
        {
            Text = "sulla stessa ruota",
            AutoSize = true,
            Checked = true
        };

        private readonly RadioButton _rbRuoteDiverse = new RadioButton
        {
            Text = "anche su ruote spia diverse",
            AutoSize = true
        };

        private readonly Button _btnCalcola = new Button { Text = "Calcola", Size = new Size(120, 32) };

        private readonly ComboBox _cmbNumeriPrevisione = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 90
        };

        /// <summary>
        /// 0 keeps every spy exit. A positive value is passed as UltimiCasi, and MostraRisultato
        /// reports it as only the last N exits.
        /// </summary>
        private readonly NumericUpDown _nudUltimiCasi = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 5000,
            Value = 0,
            Width = 60
        };

        /// <summary>
        /// Stakes per draw for the simulation. MostraPrevisioni reads them into a Puntate each time
        /// it runs, so changing one redraws the grid without running the analysis again.
        /// </summary>
        private readonly NumericUpDown _nudPuntataAmbata = CreaPuntata(1.00m);
        private readonly NumericUpDown _nudPuntataAmbo = CreaPuntata(0.80m);
        private readonly NumericUpDown _nudPuntataTerno = CreaPuntata(0.20m);

        private static NumericUpDown CreaPuntata(decimal valore)
            => new NumericUpDown
            {
                DecimalPlaces = 2,
                Increment = 0.05m,
                Minimum = 0,
                Maximum = 1000,
                Value = valore,
                Width = 64,
                TextAlign = HorizontalAlignment.Right
            };

        /// <summary>
        /// Item 0 is "Tutti" and items 1 to 12 are the months, so SelectedIndex is passed directly
        /// as the month number, with 0 meaning no month filter.
        /// </summary>
        private readonly ComboBox _cmbMese = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 95
        };

        private readonly PosizioniSpiaControl _posizioni = new PosizioniSpiaControl(44);

        /// <summary>
        /// Items come from AnalisiSpia.VociEstrazioneDelMese, and EstrazioneDelMeseDaVoce converts
        /// the selected index; MostraRisultato treats a result of 0 as no filter.
        /// </summary>
        private readonly ComboBox _cmbEstrazioneMese = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 130,
            MaxDropDownItems = 21
        };


        /// <summary>
        /// Summary of the last analysis, written by MostraRisultato; its lines also head the PDF.
        /// </summary>
        private readonly Label _lblRiepilogo = new Label();
        private readonly DataGridView _gridPrevisioni = new DataGridView();
        /// <summary>
        /// Holds the explanatory text until the first calculation, then the hit rates and
        /// simulation totals from MostraPrevisioni.
        /// </summary>
        private readonly Label _lblPrevisioni = new Label();
        /// <summary>
        /// Disabled until the grid has rows; MostraPrevisioni and the export's finally block set it
        /// from the row count.
        /// </summary>
        private readonly Button _btnEsportaPdf = new Button { Text = "Esporta PDF...", Dock = DockStyle.Top, Height = 32, Enabled = false };

        public StatisticaForm(ArchivioService servizio)
        {
            InitializeComponent();
            _servizio = servizio;
            Font = new Font("Segoe UI", 9F);
            Text = "Statistica e previsione - numeri spia";
            ClientSize = new Size(1105, 760);
            MinimumSize = new Size(1110, 600);
            StartPosition = FormStartPosition.CenterParent;

            // The parameter panel is built here, but it is added to Controls last because of the
            // docking order.
            Control parametri = CreaParametri();

            _lblRiepilogo.Dock = DockStyle.Top;
            _lblRiepilogo.Height = 48;
            _lblRiepilogo.Padding = new Padding(10, 6, 10, 0);
            _lblRiepilogo.Text = "Impostare i parametri e premere «Calcola».";

            // The shared styling is applied before the thirteen columns are added;
            // MostraPrevisioni passes its cell values in this same column order.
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
            // In Fill mode FillWeight is relative: the forecast and spy columns get 150, the
            // counts 55 and the first-hit columns 130, while the others keep the default of 100.
            _gridPrevisioni.Columns["previsione"].FillWeight = 150;
            _gridPrevisioni.Columns["spieUscite"].FillWeight = 150;
            _gridPrevisioni.Columns["previsione"].DefaultCellStyle.Font =
                new Font(Font.FontFamily, 9F, FontStyle.Bold);
            foreach (string colonna in new[] { "colpi", "ambate", "ambi", "terni" })
                _gridPrevisioni.Columns[colonna].FillWeight = 55;
            foreach (string colonna in new[] { "primaAmbata", "primoAmbo", "primoTerno" })
                _gridPrevisioni.Columns[colonna].FillWeight = 130;

            _lblPrevisioni.Dock = DockStyle.Fill;
            _lblPrevisioni.Padding = new Padding(6, 6, 6, 0);
            _lblPrevisioni.Text =
                "Ad ogni uscita della spia la previsione è formata dai numeri (da 1 a 4) più sortiti " +
                "entro i colpi successivi alle uscite precedenti della spia (solo estrazioni note fino " +
                "a quel giorno), poi verificati nei colpi successivi.";

            OrdinamentoGriglie.Attiva(_gridPrevisioni);

            Panel pannelloPdf = new Panel { Dock = DockStyle.Right, Width = 150, Padding = new Padding(8, 12, 8, 12) };
            pannelloPdf.Controls.Add(_btnEsportaPdf);

            // Inside the band the right-docked panel is added after the fill label, so it is
            // docked first and the label takes the remaining width.
            Panel fasciaPrevisioni = new Panel { Dock = DockStyle.Top, Height = 76 };
            fasciaPrevisioni.Controls.Add(_lblPrevisioni);
            fasciaPrevisioni.Controls.Add(pannelloPdf);
            // The async handler keeps the message loop running while the export waits for the file
            // to appear.
            _btnEsportaPdf.Click += async (_, args) => await EsportaPdfAsync();

            // Docked controls are laid out from the last added to the first. The parameters
            // therefore go on top, followed by the summary and the band, and the grid fills the
            // space left.
            Controls.Add(_gridPrevisioni);
            Controls.Add(fasciaPrevisioni);
            Controls.Add(_lblRiepilogo);
            Controls.Add(parametri);

            // Pressing Enter in the form starts the calculation.
            AcceptButton = _btnCalcola;
            _btnCalcola.Click += (_, args) => Calcola();
            _dtpDal.ValueChanged += (_, args) => AggiornaIntervallo();
            _dtpAl.ValueChanged += (_, args) => AggiornaIntervallo();
            // A change to the archive refreshes only the interval label; the grid keeps the
            // previous result until Calcola runs again. The handler is removed on close so the
            // service stops referencing the closed form.
            _servizio.ArchivioCambiato += OnArchivioCambiato;
            FormClosed += (_, args) => _servizio.ArchivioCambiato -= OnArchivioCambiato;
            // The order matters: the whole archive range is set first as the default, then the
            // controls are bound and the saved values are restored over it.
            Load += (_, args) => { ImpostaIntervalloCompleto(); CollegaImpostazioni(); _impostazioni.Ripristina(); };
            FormClosed += (_, args) => _impostazioni.Salva();
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager risorse =
                new System.ComponentModel.ComponentResourceManager(typeof(StatisticaForm));
            SuspendLayout();
            ClientSize = new Size(284, 261);
            Icon = (Icon)risorse.GetObject("$this.Icon");
            Name = "StatisticaForm";
            ResumeLayout(false);
        }

        /// <summary>
        /// Lays out four group boxes and the Calcola button at fixed pixel positions inside a
        /// 306-pixel top panel, creating the spy pickers and filling the combos along the way.
        /// </summary>
        private Control CreaParametri()
        {
            Panel frame = new Panel { Dock = DockStyle.Top, Height = 306 };

            GroupBox gruppoIntervallo = Gruppo(frame, "Intervallo di estrazioni", 8, 4, 515, 76);
            Etichetta(gruppoIntervallo, "Dal", 12, 27);
            Posiziona(gruppoIntervallo, _dtpDal, 44, 23);
            Etichetta(gruppoIntervallo, "al", 158, 27);
            Posiziona(gruppoIntervallo, _dtpAl, 178, 23);
            Button btnTutto = new Button { Text = "Tutto l'archivio", Size = new Size(110, 26) };
            btnTutto.Click += (_, args) => ImpostaIntervalloCompleto();
            Posiziona(gruppoIntervallo, btnTutto, 294, 22);
            Posiziona(gruppoIntervallo, _lblIntervallo, 12, 52);

            GroupBox gruppoPrevisione = Gruppo(frame, "Previsione e verifica", 8, 84, 515, 214);
            Etichetta(gruppoPrevisione, "Colpi", 12, 27);
            Posiziona(gruppoPrevisione, _nudColpi, 110, 23);
            Etichetta(gruppoPrevisione, "dopo la spia", 176, 27, grigia: true);

            Etichetta(gruppoPrevisione, "Ultimi casi", 12, 59);
            Posiziona(gruppoPrevisione, _nudUltimiCasi, 110, 55);
            Etichetta(gruppoPrevisione, "(0 = tutti)", 176, 59, grigia: true);

            Etichetta(gruppoPrevisione, "Previsione di", 12, 91);
            _cmbNumeriPrevisione.Items.AddRange(new object[] { "1 numero", "2 numeri", "3 numeri", "4 numeri" });
            // Index 2 is "3 numeri". Calcola passes SelectedIndex + 1 as NumeriPrevisione, so the
            // four items map to 1 to 4 numbers.
            _cmbNumeriPrevisione.SelectedIndex = 2;
            Posiziona(gruppoPrevisione, _cmbNumeriPrevisione, 110, 87);
            CreaListaRuote(gruppoPrevisione, "Ruote di gioco", _lstRuoteGioco, 288, 20);

            GroupBox gruppoSpia = Gruppo(frame, "Spia", 531, 4, 556, 214);

            Etichetta(gruppoSpia, "Spie", 12, 26);
            // The manual-entry text is added before the families, so SelectedIndex 0 selects
            // manual mode.
            _cmbFamiglia.Items.Add(InserimentoManuale);
            foreach (FamigliaNumeri famiglia in FamiglieNumeri.Tutte) _cmbFamiglia.Items.Add(famiglia);
            _cmbFamiglia.SelectedIndex = 0;
            _suggerimenti.SetToolTip(_cmbFamiglia,
                "Inserire le spie a mano oppure scegliere una famiglia di numeri: tutti i suoi numeri fanno da spia");
            _cmbFamiglia.SelectedIndexChanged += (_, args) => CambiaFamiglia();
            Posiziona(gruppoSpia, _cmbFamiglia, 88, 22);

            Etichetta(gruppoSpia, "Numeri spia", 12, 55);
            Posiziona(gruppoSpia, _lblFamiglia, 88, 55);

            // Each picker's ValueChanged recomputes the allowed minimum, so entering or clearing a
            // spy moves the «Ne escono almeno» maximum.
            for (int i = 0; i < _spie.Length; i++)
            {
                _spie[i] = new NumericUpDown
                {
                    Minimum = 0,
                    Maximum = RuotaInfo.NumeroMassimo,
                    Width = 44,
                    TextAlign = HorizontalAlignment.Center
                };
                _suggerimenti.SetToolTip(_spie[i], "Numero spia (0 = non usato)");
                _spie[i].ValueChanged += (_, args) => AggiornaSpieMinime();
                // The pickers are spaced 46 pixels apart starting at x = 88, which places the
                // fifth at 272.
                Posiziona(gruppoSpia, _spie[i], 88 + i * 46, 51);
            }

            Etichetta(gruppoSpia, "Ne escono almeno", 12, 85);
            _suggerimenti.SetToolTip(_nudSpieMinime,
                "Quante delle spie indicate devono uscire per considerare l'estrazione");
            Posiziona(gruppoSpia, _nudSpieMinime, 120, 81);

            Etichetta(gruppoSpia, "Uscita spie", 12, 113);
            Posiziona(gruppoSpia, _rbStessaRuota, 92, 111);
            Posiziona(gruppoSpia, _rbRuoteDiverse, 92, 131);
            // Switching the radio buttons recomputes the maximum, because in family mode the
            // same-wheel choice caps it at five.
            _rbStessaRuota.CheckedChanged += (_, args) => AggiornaSpieMinime();

            Etichetta(gruppoSpia, "Mese spia", 12, 161);
            _cmbMese.Items.Add("Tutti");
            for (int mese = 1; mese <= 12; mese++) _cmbMese.Items.Add(NomeMese(mese));
            _cmbMese.SelectedIndex = 0;
            Posiziona(gruppoSpia, _cmbMese, 92, 157);

            foreach (string voce in AnalisiSpia.VociEstrazioneDelMese) _cmbEstrazioneMese.Items.Add(voce);
            _cmbEstrazioneMese.SelectedIndex = 0;
            new ToolTip().SetToolTip(_cmbEstrazioneMese,
                "Considera solo le uscite della spia nella n-esima estrazione del mese, oppure nell'ultima del mese");
            Posiziona(gruppoSpia, _cmbEstrazioneMese, 192, 157);

            Etichetta(gruppoSpia, "Posizioni", 12, 189);
            Posiziona(gruppoSpia, _posizioni, 92, 185);

            CreaListaRuote(gruppoSpia, "Ruote spia", _lstRuoteSpia, 328, 20);

            GroupBox gruppoPuntate = Gruppo(frame, "Simulazione di gioco: puntate per colpo (€)", 531, 222, 380, 76);
            Etichetta(gruppoPuntate, "ambata", 12, 27);
            Posiziona(gruppoPuntate, _nudPuntataAmbata, 62, 23);
            Etichetta(gruppoPuntate, "ambo", 142, 27);
            Posiziona(gruppoPuntate, _nudPuntataAmbo, 182, 23);
            Etichetta(gruppoPuntate, "terno", 260, 27);
            Posiziona(gruppoPuntate, _nudPuntataTerno, 300, 23);
            Etichetta(gruppoPuntate, "si gioca fino alla prima vincita · vincite nette (ritenuta 8%)", 12, 53, grigia: true);
            // A stake change redraws the stored result only; before the first calculation
            // _ultimoRisultato is null and nothing happens.
            foreach (NumericUpDown puntata in new[] { _nudPuntataAmbata, _nudPuntataAmbo, _nudPuntataTerno })
                puntata.ValueChanged += (_, args) => { if (_ultimoRisultato != null) MostraPrevisioni(_ultimoRisultato); };

            _btnCalcola.Size = new Size(130, 50);
            Posiziona(frame, _btnCalcola, 921, 236);

            return frame;
        }

        /// <summary>
        /// Applies the common style to a grid: read-only, full-row selection, fill-width columns
        /// and 8-point fonts. The caller adds the columns.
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

        private static GroupBox Gruppo(Control parent, string titolo, int left, int top, int width, int height)
        {
            GroupBox box = new GroupBox { Text = titolo, Left = left, Top = top, Size = new Size(width, height) };
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// When grigia is set, the label uses the system grey text colour; this is used for hints
        /// next to the inputs.
        /// </summary>
        private static Label Etichetta(Control parent, string testo, int left, int top, bool grigia = false)
        {
            Label label = new Label { Text = testo, AutoSize = true, Left = left, Top = top };
            if (grigia) label.ForeColor = SystemColors.GrayText;
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Sets only the position before adding the control to the parent; the size stays whatever
        /// the control already has.
        /// </summary>
        private static void Posiziona(Control parent, Control c, int left, int top)
        {
            c.Left = left;
            c.Top = top;

            parent.Controls.Add(c);
        }

        /// <summary>
        /// Places a caption, a two-column wheel checklist and the Tutte/Nessuna buttons at the
        /// given origin. The list starts 18 pixels lower and ends at top + 134, so the buttons go
        /// at top + 138.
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

            // Every wheel from RuotaInfo.Tutte is added with only Bari checked. Calcola later
            // casts the checked items back to Ruota.
            foreach (Ruota ruota in RuotaInfo.Tutte)
                lista.Items.Add(ruota, ruota == Ruota.Bari);

            parent.Controls.Add(lista);

            Button tutte = new Button { Text = "Tutte", Left = left, Top = top + 138, Size = new Size(70, 24) };
            Button nessuna = new Button { Text = "Nessuna", Left = left + 76, Top = top + 138, Size = new Size(80, 24) };
            tutte.Click += (_, args) => SpuntaRuote(lista, true);
            nessuna.Click += (_, args) => SpuntaRuote(lista, false);
            parent.Controls.Add(tutte);
            parent.Controls.Add(nessuna);
        }

        private static void SpuntaRuote(CheckedListBox lista, bool spunta)
        {
            for (int i = 0; i < lista.Items.Count; i++)
                lista.SetItemChecked(i, spunta);
        }

        private void OnArchivioCambiato(object sender, EventArgs e)
        {
            AggiornaIntervallo();
        }

        /// <summary>
        /// Sets the pickers to the first and last draw of the archive. With an empty archive the
        /// pickers keep their values and only the label is refreshed.
        /// </summary>
        private void ImpostaIntervalloCompleto()
        {
            IReadOnlyList<Estrazione> elenco = _servizio.Archivio.Estrazioni;
            if (elenco.Count == 0)
            {
                AggiornaIntervallo();
                return;
            }

            _dtpDal.Value = elenco[0].Data;
            _dtpAl.Value = elenco[elenco.Count - 1].Data;
            AggiornaIntervallo();
        }

        /// <summary>
        /// Counts the draws between the picked dates. The first draw on or after dal and the last
        /// draw on or before al mark the ends of the range, which assumes the archive is in
        /// ascending date order.
        /// </summary>
        private void AggiornaIntervallo()
        {
            IReadOnlyList<Estrazione> estrazioni = _servizio.Archivio.Estrazioni;
            DateTime dal = _dtpDal.Value.Date;
            DateTime al = _dtpAl.Value.Date;

            Estrazione primaDaAnalizzare = estrazioni.FirstOrDefault(x => x.Data >= dal);
            Estrazione ultimaDaAnalizzare = estrazioni.LastOrDefault(x => x.Data <= al);

            // If both dates fall in a gap between two draws, the first match comes after the last
            // one, so its IndiceAssoluto is larger and the range is reported as empty.
            if (estrazioni.Count == 0)
                _lblIntervallo.Text = "Archivio vuoto.";
            else if (dal > al)
                _lblIntervallo.Text = "La data iniziale è successiva a quella finale.";
            else if (primaDaAnalizzare == null || ultimaDaAnalizzare == null
                     || primaDaAnalizzare.IndiceAssoluto > ultimaDaAnalizzare.IndiceAssoluto)
                _lblIntervallo.Text = "Nessuna estrazione nell'intervallo.";
            else
                _lblIntervallo.Text =
                    $"{ultimaDaAnalizzare.IndiceAssoluto - primaDaAnalizzare.IndiceAssoluto + 1:N0} estrazioni " +
                    $"(indici {primaDaAnalizzare.IndiceAssoluto}-{ultimaDaAnalizzare.IndiceAssoluto}, " +
                    $"dal {primaDaAnalizzare.Data:dd/MM/yyyy} al {ultimaDaAnalizzare.Data:dd/MM/yyyy})";
        }

        /// <summary>
        /// The last result shown, kept so MostraPrevisioni can rebuild the grid when a stake
        /// changes.
        /// </summary>
        private RisultatoSpia _ultimoRisultato;

        /// <summary>
        /// Reads the controls, validates them, runs AnalisiSpia.Calcola and shows the result. Any
        /// invalid input stops with a warning before the analysis starts.
        /// </summary>
        private void Calcola()
        {
            List<Ruota> ruoteSpia = _lstRuoteSpia.CheckedItems.Cast<Ruota>().ToList();
            List<Ruota> ruoteGioco = _lstRuoteGioco.CheckedItems.Cast<Ruota>().ToList();
            // A family replaces the manual pickers entirely. In manual mode pickers set to 0 are
            // dropped, so 12, 0, 45 gives spies 12 and 45.
            FamigliaNumeri famiglia = _cmbFamiglia.SelectedItem as FamigliaNumeri;
            List<int> spie = famiglia != null
                ? famiglia.Numeri.ToList()
                : _spie.Select(n => (int)n.Value).Where(n => n > 0).ToList();
            int spieMinime = (int)_nudSpieMinime.Value;

            // The checks run in this order and only the first failure is reported. With different
            // wheels each spy wheel shows five numbers, so with 2 wheels at most 10 spies can come
            // out and a minimum of 11 is refused.
            string errore = ruoteSpia.Count == 0
                ? "Selezionare almeno una ruota spia."
                : ruoteGioco.Count == 0
                    ? "Selezionare almeno una ruota di gioco."
                    : spie.Count == 0
                        ? "Indicare almeno un numero spia."
                        : spie.Distinct().Count() != spie.Count
                            ? "I numeri spia devono essere diversi tra loro."
                            : spieMinime > spie.Count
                                ? "Le spie che devono uscire sono più di quelle indicate."
                                : !_rbStessaRuota.Checked && spieMinime > RuotaInfo.NumeriPerRuota * ruoteSpia.Count
                                    ? $"Su {ruoteSpia.Count} {(ruoteSpia.Count == 1 ? "ruota" : "ruote")} spia possono uscire al massimo " +
                                      $"{RuotaInfo.NumeriPerRuota * ruoteSpia.Count} numeri: ridurre «Ne escono almeno»."
                                    : _dtpDal.Value.Date > _dtpAl.Value.Date
                                        ? "La data iniziale è successiva a quella finale."
                                        : null;

            if (errore != null)
            {
                MessageBox.Show(this, errore, "Parametri non validi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Mese is the combo index itself, with 0 meaning all months; NumeriPrevisione is the
            // index plus one.
            ParametriSpia parametri = new ParametriSpia
            {
                Dal = _dtpDal.Value.Date,
                Al = _dtpAl.Value.Date,
                RuoteSpia = ruoteSpia,
                RuoteGioco = ruoteGioco,
                Spie = spie,
                NomeFamiglia = famiglia?.Nome,
                Colpi = (int)_nudColpi.Value,
                SpieStessaRuota = _rbStessaRuota.Checked,
                SpieMinime = spieMinime,
                NumeriPrevisione = _cmbNumeriPrevisione.SelectedIndex + 1,
                UltimiCasi = (int)_nudUltimiCasi.Value,
                Mese = _cmbMese.SelectedIndex,
                EstrazioneDelMese = AnalisiSpia.EstrazioneDelMeseDaVoce(_cmbEstrazioneMese.SelectedIndex),
                PosizioniSpia = _posizioni.Posizioni,
                QuantiNumeri = 10
            };

            // The analysis runs on the UI thread. The wait cursor is set directly and restored in
            // finally, whether the analysis succeeds or throws.
            Cursor.Current = Cursors.WaitCursor;
            RisultatoSpia risultato;
            try
            {
                risultato = AnalisiSpia.Calcola(_servizio.Archivio, parametri);
            }
            catch (Exception ex)
            {
                // On failure the previous grid and summary are left unchanged.
                MessageBox.Show(this, ex.Message, "Analisi non riuscita", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            MostraRisultato(risultato);
        }

        /// <summary>
        /// Writes the summary label from the parameters stored in the result, then fills the grid.
        /// </summary>
        private void MostraRisultato(RisultatoSpia risultato)
        {
            ParametriSpia p = risultato.Parametri;
            string gruppoSpia = p.NomeFamiglia != null
                ? "Spie della famiglia «" + p.NomeFamiglia + "»"
                : "Spia " + string.Join("-", p.Spie.Select(n => n.ToString("00")));
            // A SpieMinime of 0 is read as all spies required.
            int necessarie = p.SpieMinime == 0 ? p.Spie.Count : p.SpieMinime;
            // Example: three spies with a minimum of 2 on the same wheel give " (almeno 2 su 3,
            // stessa ruota)". A minimum of 1 drops the wheel note, and a single spy adds no detail
            // at all.
            string dettaglio = p.Spie.Count == 1
                ? ""
                : necessarie < p.Spie.Count
                    ? $" (almeno {necessarie} su {p.Spie.Count}" +
                      (necessarie == 1 ? ")" : p.SpieStessaRuota ? ", stessa ruota)" : ", anche ruote diverse)")
                    : p.SpieStessaRuota ? " (tutte, stessa ruota)" : " (tutte, anche ruote diverse)";
            // Each active filter appends its own phrase in this order: month, draw of the month,
            // positions, last cases.
            if (p.Mese != 0) dettaglio += ", solo uscite di " + NomeMese(p.Mese).ToLower(Italiano);
            if (p.EstrazioneDelMese != 0)
                dettaglio += ", solo nella " + AnalisiSpia.NomeEstrazioneDelMese(p.EstrazioneDelMese);
            if (p.PosizioniSpia != null)
                dettaglio += ", " + AnalisiSpia.DescrizionePosizioni(p.PosizioniSpia);

            if (p.UltimiCasi > 0) dettaglio += $", solo le ultime {p.UltimiCasi} uscite della spia";

            string testo =
                $"{gruppoSpia}{dettaglio} su {RuoteTesto(p.RuoteSpia)}, gioco su {RuoteTesto(p.RuoteGioco)}: " +
                $"{risultato.Eventi.Count:N0} uscite in {risultato.EstrazioniNellIntervallo:N0} estrazioni " +
                $"({risultato.EventiCompleti:N0} con tutti i {p.Colpi} colpi disponibili).";

            // When the result has a spy exit still in play, a second line shows how many of the
            // Colpi draws have passed since it.
            EventoSpia eventoInCorso = risultato.EventoInCorso;
            if (eventoInCorso != null)
                testo += $"\r\nUltima uscita della spia il {eventoInCorso.Estrazione.Data:dd/MM/yyyy} ({eventoInCorso.SpieUsciteTesto}): " +
                         $"trascorsi {eventoInCorso.ColpiEsaminati} colpi su {p.Colpi}, ancora in gioco.";

            _lblRiepilogo.Text = testo;
            MostraPrevisioni(risultato);
        }

        /// <summary>
        /// Builds all grid rows, the hit-rate summary and the simulated balance from a result. It
        /// runs after each calculation and again whenever a stake changes.
        /// </summary>
        private void MostraPrevisioni(RisultatoSpia risultato)
        {
            // Stored first so that a later stake change redraws this same result.
            _ultimoRisultato = risultato;
            int colpi = risultato.Parametri.Colpi;
            List<DataGridViewRow> righe = new List<DataGridViewRow>(risultato.Previsioni.Count);
            Puntate puntate = new Puntate
            {
                Ambata = _nudPuntataAmbata.Value,
                Ambo = _nudPuntataAmbo.Value,
                Terno = _nudPuntataTerno.Value
            };
            IReadOnlyList<Estrazione> estrazioni = _servizio.Archivio.Estrazioni;
            decimal totaleSpeso = 0, totaleVincite = 0;
            int conclusi = 0;

            // In ordine cronologico inverso: le previsioni più recenti (quelle in corso) in alto.
            foreach (PrevisioneSpia prev in risultato.Previsioni.Reverse())
            {
                // The outcome label follows the best hit, with terno before ambo before ambata.
                // With no hits it reads "in attesa" while the forecast is still in play and
                // "Negativo" once it is over; invalid forecasts are marked as lacking history.
                string esito;
                if (!prev.Valida) esito = "storico insufficiente";
                else if (prev.Terni > 0) esito = "Terno";
                else if (prev.Ambi > 0) esito = "Ambo";
                else if (prev.Ambate > 0) esito = "Ambata";
                else esito = prev.InCorso ? "in attesa" : "Negativo";

                // Example: with 4 of 13 draws checked the label becomes "Ambata (in corso 4/13)".
                if (prev.Valida && prev.InCorso)
                    esito += $" (in corso {prev.Evento.ColpiEsaminati}/{colpi})";

                // A null simulation leaves the spend and win cells empty and is not counted. A
                // game still in play enters the totals only once it has won; one neither won nor
                // finished is left out of them.
                var gioco = SimulazioneGioco.Simula(estrazioni, prev, puntate);
                bool conteggiata = gioco != null && (gioco.Vinto || !prev.InCorso);
                if (conteggiata)
                {
                    totaleSpeso += gioco.Spesa;
                    totaleVincite += gioco.Vincita;
                    conclusi++;
                }
                string spesaTesto = gioco == null ? "" : Euro(gioco.Spesa);
                // The win cell shows the net win when won, "-" while still in play without a win,
                // and € 0,00 for a finished loss.
                string vincitaTesto = gioco == null ? "" : gioco.Vinto ? Euro(gioco.Vincita)
                                                       : prev.InCorso ? "-" : Euro(0m);

                DataGridViewRow riga = new DataGridViewRow();
                // The cell values follow the column order set in the constructor; invalid
                // forecasts show "-" and empty counts.
                riga.CreateCells(_gridPrevisioni,
                    prev.Evento.Estrazione.Data.ToString("dd/MM/yyyy"),
                    prev.Evento.SpieUsciteTesto,
                    prev.Valida ? prev.NumeriTesto : "-",
                    prev.Evento.ColpiEsaminati,
                    prev.Valida ? prev.Ambate : (object)"",
                    prev.Valida ? prev.Ambi : (object)"",
                    prev.Valida ? prev.Terni : (object)"",
                    TestoEsito(prev.PrimaAmbata),
                    TestoEsito(prev.PrimoAmbo),
                    TestoEsito(prev.PrimoTerno),
                    spesaTesto,
                    vincitaTesto,
                    esito);

                // The background shows the best hit and the text colour marks invalid rows in grey
                // and ongoing rows in blue, so one row can carry both.
                if (prev.Terni > 0) riga.DefaultCellStyle.BackColor = ColoreTerno;
                else if (prev.Ambi > 0) riga.DefaultCellStyle.BackColor = ColoreAmbo;
                else if (prev.Ambate > 0) riga.DefaultCellStyle.BackColor = ColoreAmbata;
                if (!prev.Valida) riga.DefaultCellStyle.ForeColor = SystemColors.GrayText;
                else if (prev.InCorso) riga.DefaultCellStyle.ForeColor = Color.MediumBlue;

                righe.Add(riga);
            }

            // The old rows are cleared and the new ones added in a single AddRange call.
            _gridPrevisioni.Rows.Clear();
            _gridPrevisioni.Rows.AddRange(righe.ToArray());
            _gridPrevisioni.ClearSelection();
            if (_gridPrevisioni.Rows.Count > 0)
            {
                // Scrolls back to the newest row. The setter can throw InvalidOperationException,
                // which is ignored so that scrolling alone never fails a redraw.
                try { _gridPrevisioni.FirstDisplayedScrollingRowIndex = 0; }
                catch (InvalidOperationException) { }
            }

            // Hit rates use only valid, finished forecasts. They can therefore cover a different
            // number of cases than the simulation, which also counts in-play games that have
            // already won.
            List<PrevisioneSpia> concluse = risultato.Previsioni.Where(p => p.Valida && !p.InCorso).ToList();
            int n = concluse.Count;
            int conAmbata = concluse.Count(p => p.Ambate > 0);
            int conAmbo = concluse.Count(p => p.Ambi > 0);
            int conTerno = concluse.Count(p => p.Terni > 0);
            // Percentages have one decimal in Italian format, so 7 of 20 gives "35,0 %"; with no
            // finished forecasts they show "-".
            string Pct(int x) => n == 0 ? "-" : (100.0 * x / n).ToString("0.0", Italiano) + " %";
            string riepilogo =
                $"Previsioni concluse: {n:N0}.  Con almeno un'ambata: {conAmbata:N0} ({Pct(conAmbata)})" +
                $"  –  con ambo: {conAmbo:N0} ({Pct(conAmbo)})  –  con terno: {conTerno:N0} ({Pct(conTerno)}).\r\n" +
                $"Totale sortiti entro {colpi} colpi: {concluse.Sum(p => p.Ambate):N0} ambate, " +
                $"{concluse.Sum(p => p.Ambi):N0} ambi, {concluse.Sum(p => p.Terni):N0} terni.";
            // The sign goes before the euro symbol and the amount is taken as positive, so a
            // balance of -12.5 prints "saldo -€ 12,50".
            decimal saldoGioco = totaleVincite - totaleSpeso;
            riepilogo += $"\r\nSimulazione di gioco ({conclusi:N0} giocate concluse): " +
                         $"speso {Euro(totaleSpeso)}, vinto {Euro(totaleVincite)} netti, " +
                         $"saldo {(saldoGioco >= 0 ? "+" : "-")}{Euro(Math.Abs(saldoGioco))}.";
            // Previsioni are in chronological order, so the last one is the newest; it is reported
            // only if it is valid and still in play.
            PrevisioneSpia inCorso = risultato.Previsioni.LastOrDefault();
            if (inCorso != null && inCorso.Valida && inCorso.InCorso)
                riepilogo += "\r\nPrevisione in gioco: " + inCorso.NumeriTesto +
                             " su " + RuoteTesto(inCorso.RuoteGioco) +
                             $" (spia del {inCorso.Evento.Estrazione.Data:dd/MM/yyyy}, trascorsi {inCorso.Evento.ColpiEsaminati} " +
                             $"colpi su {colpi}).";
            _lblPrevisioni.Text = riepilogo;
            _btnEsportaPdf.Enabled = _gridPrevisioni.Rows.Count > 0;
        }

        /// <summary>
        /// Italian grouping with two decimals, so 1234.5 gives "€ 1.234,50".
        /// </summary>
        private static string Euro(decimal importo) => "€ " + importo.ToString("N2", Italiano);

        /// <summary>
        /// Formats a first hit as the draw number, the wheel code and a short date; a null Esito
        /// gives an empty cell.
        /// </summary>
        private static string TestoEsito(Esito e)
        {
            if (e == null) return "";
            return $"{e.Colpo}° colpo  {RuotaInfo.Codice(e.Ruota)}  {e.Data:dd/MM/yy}";
        }

        /// <summary>
        /// «Ne escono almeno» non supera il numero di spie indicate; per una famiglia con
        /// uscita sulla stessa ruota non supera nemmeno i cinque numeri di un'estrazione.
        /// </summary>
        private void AggiornaSpieMinime()
        {
            FamigliaNumeri famiglia = _cmbFamiglia.SelectedItem as FamigliaNumeri;
            if (famiglia != null)
            {
                // A family's maximum is its size, capped at five on the same wheel. Value is not
                // set here; NumericUpDown itself lowers Value when Maximum drops below it.
                _nudSpieMinime.Maximum = _rbStessaRuota.Checked
                    ? Math.Min(famiglia.Numeri.Count, RuotaInfo.NumeriPerRuota)
                    : famiglia.Numeri.Count;
                return;
            }

            // In manual mode the maximum is the number of non-zero pickers, at least 1. If the
            // value was at the maximum it follows the new one: with two spies and a value of 2,
            // entering a third makes it 3, while a value of 1 stays 1.
            int spieInserite = Math.Max(1, _spie.Count(n => n.Value > 0m));
            bool eraAlMassimo = _nudSpieMinime.Value == _nudSpieMinime.Maximum;
            _nudSpieMinime.Maximum = spieInserite;
            if (eraAlMassimo)
                _nudSpieMinime.Value = spieInserite;
        }

        /// <summary>
        /// Switches between the five pickers and the family label, and resets the minimum for the
        /// new mode.
        /// </summary>
        private void CambiaFamiglia()
        {
            FamigliaNumeri famiglia = _cmbFamiglia.SelectedItem as FamigliaNumeri;
            foreach (NumericUpDown n in _spie)
                n.Visible = famiglia == null;
            _lblFamiglia.Visible = famiglia != null;

            if (famiglia != null)
            {
                string testo = string.Join(" ", famiglia.Numeri.Select(n => n.ToString("00")));
                _lblFamiglia.Text = testo;
                _suggerimenti.SetToolTip(_lblFamiglia, $"{famiglia.Nome}: {famiglia.Numeri.Count} numeri\n{testo}");
                AggiornaSpieMinime();
                // A family always restarts with a minimum of 1.
                _nudSpieMinime.Value = 1;
                return;
            }

            // Setting the maximum to 1 first pulls the value down to 1, so it equals the maximum.
            // AggiornaSpieMinime then raises it to the number of entered spies, so returning to
            // manual mode requires all entered spies.
            _nudSpieMinime.Maximum = 1;
            AggiornaSpieMinime();
        }

        /// <summary>
        /// Prints the grid to a PDF chosen by the user, with the interval, summary and forecast
        /// texts as header lines, then offers to open the file. It stops at once if
        /// EsportazionePdf.Disponibile is false.
        /// </summary>
        private async Task EsportaPdfAsync()
        {
            if (!EsportazionePdf.Disponibile)
            {
                MessageBox.Show(this,
                    "Per esportare in PDF serve la stampante \"Microsoft Print to PDF\" di Windows, che su questo PC non risulta installata.\n\n" +
                    "Si può aggiungere da Impostazioni > Dispositivi > Stampanti e scanner.",
                    "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (SaveFileDialog dialogo = new SaveFileDialog())
            {
                dialogo.Title = "Esporta risultati in PDF";
                dialogo.Filter = "Documento PDF (*.pdf)|*.pdf";
                dialogo.DefaultExt = "pdf";
                // The default file name carries the current date and time to the minute.
                dialogo.FileName = $"SuperSpia_previsioni_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
                if (dialogo.ShowDialog(this) != DialogResult.OK) return;

                string percorso = dialogo.FileName;
                // The header lines come from the three labels, split on CRLF or LF with empty
                // lines dropped.
                List<string> intestazione = new List<string> { "Estrazioni analizzate: " + _lblIntervallo.Text };
                intestazione.AddRange(_lblRiepilogo.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                intestazione.AddRange(_lblPrevisioni.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));

                // Disabled during the export so it cannot start twice; the finally block
                // re-enables it from the grid's row count on every path.
                _btnEsportaPdf.Enabled = false;
                try
                {
                    bool creato;
                    // The CursoreAttesa scope covers both the export and the wait, and it is
                    // disposed before any message box appears.
                    using (new CursoreAttesa())
                    {
                        EsportazionePdf.Esporta(percorso, "SuperSpia - Previsioni sui numeri spia",
                            intestazione, _gridPrevisioni);
                        creato = await EsportazionePdf.AttendiFileAsync(percorso, 15);
                    }
                    // A false result from AttendiFileAsync is reported as the PDF not created in
                    // time; exceptions from either call are shown as an error instead.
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

                if (MessageBox.Show(this, "PDF creato:\n" + percorso + "\n\nAprirlo adesso?",
                        "Esporta PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // On .NET Framework, Process.Start with a file path opens the file with the
                    // program registered for its extension; a failure only shows a warning.
                    try { Process.Start(percorso); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Impossibile aprire il file:\n" + ex.Message,
                            "Esporta PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Italian month names are lowercase, so the first letter is raised; 3 gives "Marzo".
        /// </summary>
        private static string NomeMese(int mese)
        {
            string nome = Italiano.DateTimeFormat.GetMonthName(mese);
            return char.ToUpper(nome[0], Italiano) + nome.Substring(1);
        }

        /// <summary>
        /// A list of exactly 11 wheels is shown as all wheels; otherwise the wheel codes are joined
        /// with commas.
        /// </summary>
        private static string RuoteTesto(IReadOnlyList<Ruota> ruote)
        {
            return ruote.Count == RuotaInfo.NumeroRuote
                ? "tutte le ruote"
                : string.Join(", ", ruote.Select(x => RuotaInfo.Codice(x)));
        }
    }
}
