/*
 * Shows one lottery draw at a time from the service's archive and lets the user move through draws
 * by scrollbar, mouse wheel or date, and add, edit or delete them. _posizione is the index of the
 * shown draw in Archivio.Estrazioni. Naviga, the scrollbar and the Vai button change it; Aggiorna
 * then clamps it, syncs the scrollbar and calls Mostra, which fills the labels and the grid.
 * _dataCorrente remembers the shown date so a change to the archive can reposition by date rather
 * than by index. Edits go through EstrazioneEditForm and the service, and failures are reported in
 * an error box.
 */
using SuperSpia.Data;
using SuperSpia.Model;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SuperSpia.UI
{
    /// <summary>
    /// Archivio sfogliabile delle estrazioni, con inserimento, modifica ed eliminazione.
    /// </summary>
    public sealed class ConsultaForm : Form
    {
        private readonly ArchivioService _servizio;
        /// <summary>
        /// Zero-based index into Archivio.Estrazioni of the draw on screen; it is only meaningful
        /// while the archive is not empty.
        /// </summary>
        private int _posizione;
        /// <summary>
        /// True while Aggiorna writes scrollbar properties, so the ValueChanged handler ignores
        /// those programmatic changes instead of redrawing halfway.
        /// </summary>
        private bool _aggiornando;
        /// <summary>
        /// Date of the draw on screen, or null when the archive is empty; OnArchivioCambiato uses
        /// it to find the same draw again.
        /// </summary>
        private DateTime? _dataCorrente;

        private readonly Label _lblData = new Label();
        private readonly Label _lblIndici = new Label();
        private readonly DataGridView _grid = new DataGridView();
        private readonly HScrollBar _scroll = new HScrollBar();
        private readonly Button _btnInserisci = new Button { Text = "Inserisci...", Size = new Size(95, 28) };
        private readonly Button _btnModifica = new Button { Text = "Modifica...", Size = new Size(95, 28) };
        private readonly Button _btnElimina = new Button { Text = "Elimina", Size = new Size(95, 28) };
        private readonly DateTimePicker _dtpVai = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Width = 110
        };
        private readonly Button _btnVai = new Button { Text = "Vai", Size = new Size(60, 28) };

        public ConsultaForm(ArchivioService servizio)
        {
            InitializeComponent();
            _servizio = servizio;
            Font = new Font("Segoe UI", 9F);
            Text = "Consultazione archivio estrazioni";
            ClientSize = new Size(660, 480);
            MinimumSize = new Size(560, 430);
            StartPosition = FormStartPosition.CenterParent;

            Panel intestazione = new Panel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(12, 8, 12, 4) };
            _lblData.Dock = DockStyle.Top;
            _lblData.Height = 32;
            _lblData.Font = new Font(Font.FontFamily, 15F, FontStyle.Bold);
            _lblIndici.Dock = DockStyle.Fill;
            intestazione.Controls.Add(_lblIndici);
            // Added after the Fill label, so it is docked first and takes the top strip, leaving
            // the rest to the index label.
            intestazione.Controls.Add(_lblData);

            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.BackgroundColor = SystemColors.Window;
            _grid.RowTemplate.Height = 28;
            _grid.DefaultCellStyle.Font = new Font(Font.FontFamily, 11F);
            _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns.Add("ruota", "Ruota");
            _grid.Columns[0].FillWeight = 160;
            _grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            // Five number columns headed 1° to 5°, one for each number of a wheel, after the
            // wheel-name column.
            for (int n = 1; n <= RuotaInfo.NumeriPerRuota; n++) _grid.Columns.Add("n" + n, n + "°");
            // Wheel up (positive Delta) moves one draw back, wheel down one draw forward.
            _grid.MouseWheel += (_, e) => Naviga(e.Delta > 0 ? -1 : 1);

            _scroll.Dock = DockStyle.Bottom;
            _scroll.SmallChange = 1;
            _scroll.LargeChange = 10;
            _scroll.ValueChanged += (_, __) =>
            {
                if (_aggiornando) return;
                int conteggio = _servizio.Archivio.Count;
                if (conteggio == 0) return;
                // Clamped because Maximum is widened by LargeChange. Mostra is called directly
                // rather than Aggiorna, since the scrollbar already holds this value.
                _posizione = Math.Min(_scroll.Value, conteggio - 1);
                Mostra();
            };

            Label etVai = new Label
            {
                Text = "Vai a:",
                AutoSize = true,
                Margin = new Padding(24, 8, 2, 0)
            };
            FlowLayoutPanel piede = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                WrapContents = false,
                Padding = new Padding(8, 8, 8, 4)
            };
            piede.Controls.AddRange(new Control[] { _btnInserisci, _btnModifica, _btnElimina, etVai, _dtpVai, _btnVai });
            _btnInserisci.Click += (_, __) => Inserisci();
            _btnModifica.Click += (_, __) => Modifica();
            _btnElimina.Click += (_, __) => Elimina();
            _btnVai.Click += (_, __) =>
            {
                // Only the date part of the picker is used; Aggiorna clamps whatever index comes
                // back.
                _posizione = _servizio.Archivio.PosizioneDa(_dtpVai.Value.Date);
                Aggiorna();
            };

            // Docking is resolved from the last added control backward. The header takes the top,
            // the footer the bottom, the scrollbar sits just above the footer, and the grid fills
            // what remains.
            Controls.Add(_grid);
            Controls.Add(_scroll);
            Controls.Add(piede);
            Controls.Add(intestazione);

            _servizio.ArchivioCambiato += OnArchivioCambiato;
            // Unsubscribing on close stops the service from calling into a form that is already
            // closed.
            FormClosed += (_, __) => _servizio.ArchivioCambiato -= OnArchivioCambiato;
            Load += (_, __) =>
            {
                // Starts on the newest draw, the last index. With an empty archive the index is 0
                // and Mostra shows the empty message.
                _posizione = Math.Max(0, _servizio.Archivio.Count - 1);
                Aggiorna();
            };
        }

        private void OnArchivioCambiato(object sender, EventArgs e)
        {
            // Dopo un aggiornamento l'archivio cambia lunghezza: mi rimetto sulla data che stavo
            // guardando, non su una posizione numerica che ora indica tutt'altro giorno.
            if (_dataCorrente is DateTime data)
                _posizione = _servizio.Archivio.PosizioneDa(data);
            Aggiorna();
        }

        private void Naviga(int delta)
        {
            int conteggio = _servizio.Archivio.Count;
            // An empty archive has nothing to move to.
            if (conteggio == 0) return;
            // Clamped to the archive: at index 0 with delta -1, dest stays 0 and the early return
            // skips a redraw.
            int dest = Math.Max(0, Math.Min(_posizione + delta, conteggio - 1));
            if (dest == _posizione) return;
            _posizione = dest;
            Aggiorna();
        }

        private void Aggiorna()
        {
            int conteggio = _servizio.Archivio.Count;
            _aggiornando = true;
            try
            {
                // Il massimo dello scorrimento non e' Count - 1 ma Count - 1 + LargeChange - 1,
                // in modo che la barra possa raggiungere anche l'ultima estrazione.
                _scroll.Enabled = conteggio > 1;
                _scroll.Minimum = 0;
                _scroll.SmallChange = 1;
                _scroll.LargeChange = 10;
                // For example, with 50 draws Maximum is 49 + 10 - 1 = 58. A user can reach at most
                // Maximum - LargeChange + 1 = 49, which is the last draw.
                _scroll.Maximum = Math.Max(0, conteggio - 1) + _scroll.LargeChange - 1;
                if (conteggio > 0)
                {
                    // Re-clamped because the archive may have shrunk since _posizione was set.
                    _posizione = Math.Max(0, Math.Min(_posizione, conteggio - 1));
                    _scroll.Value = _posizione;
                }
            }
            finally
            {
                _aggiornando = false;
            }
            // Runs after the flag is cleared, and also on an empty archive, where Mostra shows the
            // empty state.
            Mostra();
        }

        private void Mostra()
        {
            ArchivioLotto archivio = _servizio.Archivio;
            bool vuoto = archivio.Count == 0;
            _btnModifica.Enabled = !vuoto;
            _btnElimina.Enabled = !vuoto;

            // Rows are rebuilt on every call, one per wheel in RuotaInfo.Tutte order.
            _grid.Rows.Clear();
            if (vuoto)
            {
                _dataCorrente = null;
                _lblData.Text = "Archivio vuoto";
                _lblIndici.Text = "Usare Archivio > Aggiorna nella finestra principale, oppure «Inserisci...».";
                return;
            }

            Estrazione e = archivio.Estrazioni[_posizione];
            _dataCorrente = e.Data;
            // Keeps the Vai picker on the shown date, so a jump starts from the draw being viewed.
            _dtpVai.Value = e.Data;
            _lblData.Text = e.Data.ToString("dddd d MMMM yyyy", Italiano);
            _lblIndici.Text = "Indice mensile: " + e.IndiceMensile
                              + " (" + Italiano.DateTimeFormat.GetMonthName(e.Data.Month) + " " + e.Data.Year + ")"
                              + "      Indice assoluto: " + e.IndiceAssoluto + " / " + archivio.Count;

            foreach (Ruota ruota in RuotaInfo.Tutte)
            {
                int[] numeri = e.GetNumeri(ruota);
                // Takes the first five entries of the wheel's array; TestoNumero turns a 0 into "-".
                _grid.Rows.Add(RuotaInfo.Nome(ruota), TestoNumero(numeri[0]), TestoNumero(numeri[1]), TestoNumero(numeri[2]), TestoNumero(numeri[3]), TestoNumero(numeri[4]));
            }
            _grid.ClearSelection();
        }

        /// <summary>
        /// 0 becomes "-", and other numbers get two digits, so 7 shows as "07".
        /// </summary>
        private static string TestoNumero(int numero) => numero == 0 ? "-" : numero.ToString("00");

        private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");

        private void Inserisci()
        {
            ArchivioLotto archivio = _servizio.Archivio;
            using (EstrazioneEditForm f = new EstrazioneEditForm(
                       new Estrazione(DateTime.Today), "Inserisci estrazione",
                       data => archivio.PerData(data) != null))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Risultato == null) return;
                try
                {
                    _servizio.Inserisci(f.Risultato);
                    // The view moves to the new draw by its date, because its index depends on
                    // where that date falls in the archive.
                    _posizione = _servizio.Archivio.PosizioneDa(f.Risultato.Data);
                    Aggiorna();
                }
                catch (Exception ex)
                {
                    MostraErrore(ex);
                }
            }
        }

        private void Modifica()
        {
            ArchivioLotto archivio = _servizio.Archivio;
            if (archivio.Count == 0) return;
            Estrazione corrente = archivio.Estrazioni[_posizione];
            using (EstrazioneEditForm f = new EstrazioneEditForm(
                       corrente, "Modifica estrazione",
                       data => data != corrente.Data && archivio.PerData(data) != null))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Risultato == null) return;
                try
                {
                    // Replaced by its old date, so an edited draw may move to a new date and
                    // therefore to a new index.
                    _servizio.Sostituisci(corrente.Data, f.Risultato);
                    _posizione = _servizio.Archivio.PosizioneDa(f.Risultato.Data);
                    Aggiorna();
                }
                catch (Exception ex)
                {
                    MostraErrore(ex);
                }
            }
        }

        private void Elimina()
        {
            ArchivioLotto archivio = _servizio.Archivio;
            if (archivio.Count == 0) return;
            Estrazione corrente = archivio.Estrazioni[_posizione];
            DialogResult r = MessageBox.Show(this,
                "Eliminare l'estrazione del " + corrente.Data.ToString("dd/MM/yyyy") + "?",
                "Conferma eliminazione", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            try
            {
                // Unlike Inserisci and Modifica, no Aggiorna follows here; the view is refreshed
                // through OnArchivioCambiato, which repositions by _dataCorrente.
                _servizio.Elimina(corrente.Data);
            }
            catch (Exception ex)
            {
                MostraErrore(ex);
            }
        }

        private void MostraErrore(Exception ex)
        {
            // Shows only the exception message, in a modal box owned by this form.
            MessageBox.Show(this, ex.Message, "Operazione non riuscita", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager risorse = new ComponentResourceManager(typeof(ConsultaForm));
            SuspendLayout();
            ClientSize = new Size(284, 261);
            Icon = (Icon)risorse.GetObject("$this.Icon");
            Name = "ConsultaForm";
            ResumeLayout(false);
        }
    }
}
