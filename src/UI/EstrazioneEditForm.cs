/*
 * Builds a modal dialog that shows one draw date and a grid with one row per wheel and five number
 * cells, pre-filled from the draw passed in. Pressing OK runs Conferma. It first rejects a date
 * that the caller's callback reports as taken, then has TryCostruisci read the grid into a new
 * Estrazione. Risultato is set and the dialog closed with OK only when both checks pass. Cancel
 * closes the dialog without touching Risultato.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SuperSpia.Model;
namespace SuperSpia.UI {
    /// <summary>
    /// Finestra di aggiunta o modifica di una estrazione attraverso una griglia con una riga per
    /// ruota e cinque colonne. Una ruota non estratta lascia tutte e cinque le celle vuote.
    /// </summary>
    public sealed class EstrazioneEditForm : Form {
        /// <summary>
        /// Optional callback that is asked whether a date already holds a draw; when it is null,
        /// the date check is skipped.
        /// </summary>
        private readonly Func<DateTime, bool> _dataOccupata;
        /// <summary>
        /// Stays null unless the OK checks succeed, so callers should read it only after
        /// DialogResult.OK.
        /// </summary>
        public Estrazione Risultato { get; private set; }
        private readonly DateTimePicker _data = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120 };
        private readonly DataGridView _grid = new DataGridView();
        public EstrazioneEditForm(Estrazione iniziale, string titolo, Func<DateTime, bool> dataOccupata = null) {
            Font = new Font("Segoe UI", 9F);
            _dataOccupata = dataOccupata;
            Text = titolo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 450);
            var topPanel = new Panel { Dock = DockStyle.Top, Height = 44 };
            var etichettaData = new Label { Text = "Data:", AutoSize = true, Left = 12, Top = 14 };
            _data.Left = 60; _data.Top = 10;
            _data.Value = iniziale.Data;
            topPanel.Controls.Add(etichettaData); topPanel.Controls.Add(_data);
            _grid.Dock = DockStyle.Fill; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false; _grid.RowHeadersVisible = false; _grid.MultiSelect = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.RowTemplate.Height = 26;
            _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ruota", ReadOnly = true, FillWeight = 160,
                                                              DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft } });
            // Columns 1 to 5 hold the numbers, and MaxInputLength 2 caps typing at two characters,
            // so 90 fits but a three-digit number cannot be typed.
            for (int k = 1; k <= RuotaInfo.NumeriPerRuota; k++)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = k + "°", MaxInputLength = 2 });
            // Rows are added in RuotaInfo.Tutte order, while TryCostruisci finds a wheel's row by
            // its numeric value, so these two orders have to agree.
            foreach (Ruota r in RuotaInfo.Tutte) {
                int[] nums = iniziale.GetNumeri(r);
                _grid.Rows.Add(RuotaInfo.Nome(r),
                               Testo(nums[0]), Testo(nums[1]), Testo(nums[2]), Testo(nums[3]), Testo(nums[4]));
            }
            var nota = new Label {
                Dock = DockStyle.Bottom, Height = 36,
                Padding = new Padding(8, 4, 8, 0),
                Text = "Numeri da 1 a 90. Per una ruota non estratta lasciare vuote le cinque celle.",
            };
            var ok = new Button { Text = "OK", Size = new Size(90, 28) };
            // OK carries no DialogResult of its own, so a failed check leaves the dialog open;
            // only Conferma sets DialogResult.
            ok.Click += delegate { Conferma(); };
            var annulla = new Button { Text = "Annulla", Size = new Size(90, 28), DialogResult = DialogResult.Cancel };
            var piede = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 4) };
            piede.Controls.Add(annulla); piede.Controls.Add(ok);
            AcceptButton = ok; CancelButton = annulla;
            Controls.Add(_grid); Controls.Add(nota); Controls.Add(piede); Controls.Add(topPanel);
        }
        /// <summary>
        /// A zero is shown as an empty cell, and TryCostruisci reads an empty cell back as no
        /// number.
        /// </summary>
        private static string Testo(int n) { return n == 0 ? "" : n.ToString(); }
        private void Conferma() {
            // Commits the cell being edited, so a value that was typed but not yet confirmed is
            // read as well.
            _grid.EndEdit();
            var data = _data.Value.Date;
            // The date is checked before the grid, so a taken date is reported even when the
            // numbers are also invalid.
            if (_dataOccupata != null && _dataOccupata(data)) {
                MessageBox.Show(this, "Esiste già un'estrazione per il " + data.ToString("dd/MM/yyyy") + ".",
                                "Data non valida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Estrazione e;
            string errore;
            if (!TryCostruisci(data, out e, out errore)) {
                MessageBox.Show(this, errore, "Dati non validi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Risultato = e;
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        }
        /// <summary>Legge la griglia. Cinque celle vuote significano ruota non estratta;
        /// qualunque altra combinazione, numeri mancanti o fuori intervallo, è un errore.</summary>
        private bool TryCostruisci(DateTime data, out Estrazione risultato, out string errore) {
            risultato = null; errore = "";
            var e = new Estrazione(data);
            int estratte = 0;
            foreach (Ruota r in RuotaInfo.Tutte) {
                var riga = _grid.Rows[(int)r];
                var nums = new int[RuotaInfo.NumeriPerRuota];
                int piene = 0;
                for (int k = 0; k < RuotaInfo.NumeriPerRuota; k++) {
                    // Blank, null or "-" cells are skipped and leave 0 in nums.
                    string t = Convert.ToString(riga.Cells[k + 1].Value)?.Trim() ?? "";
                    if (t.Length == 0 || t == "-") continue;
                    int v;
                    // A typed 0 passes this check but, like a blank, is not counted in piene:
                    // 0,5,7,9,11 gives piene 4, and the row is rejected.
                    if (!int.TryParse(t, out v) || v < 0 || v > RuotaInfo.NumeroMassimo) {
                        errore = RuotaInfo.Nome(r) + ": «" + t + "» non è un numero valido (da 1 a 90).";
                        return false;
                    }
                    nums[k] = v;
                    if (v != 0) piene++;
                }
                if (piene == 0) continue;
                // Any count from 1 to 4 means a partially filled row, which fails.
                if (piene != RuotaInfo.NumeriPerRuota) {
                    errore = RuotaInfo.Nome(r) + ": servono tutti e cinque i numeri, oppure nessuno.";
                    return false;
                }
                // Used as a set. With five filled cells every value is nonzero, so a repeat means
                // two equal drawn numbers, as in 5,12,5,40,88.
                var visti = new Dictionary<int, bool>();
                foreach (int v in nums)
                    if (visti.ContainsKey(v)) { errore = RuotaInfo.Nome(r) + ": i numeri devono essere diversi tra loro."; return false; }
                    else visti[v] = true;
                e.SetNumeri(r, nums);
                estratte++;
            }
            // A grid in which every row is empty is refused.
            if (estratte == 0) { errore = "Inserire i numeri di almeno una ruota."; return false; }
            risultato = e;
            return true;
        }
    }
}
