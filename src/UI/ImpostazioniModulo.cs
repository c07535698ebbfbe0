/*
 * Binds named settings of one module to getter and setter pairs, usually built around a control by
 * the Collega overloads, and stores them in a shared key=value text file. Each key is the module
 * name, a dot and the setting name. Entries must be registered before Ripristina or Salva runs,
 * because both handle only what is in the list. Ripristina applies the stored values. Salva
 * rereads the file, overwrites this module's keys and writes everything back, so other modules'
 * entries are kept, and read or write errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SuperSpia.Model;
namespace SuperSpia.UI {
    /// <summary>
    /// Memorizza le impostazioni dei moduli di analisi in un unico file di testo, in una cartella
    /// scrivibile dall'utente (%LOCALAPPDATA%\SuperSpia). Il file è un elenco chiave=valore con
    /// le chiavi precedute dal nome del modulo, così più moduli possono condividerlo senza
    /// interferire tra loro.
    /// </summary>
    public sealed class ImpostazioniModulo {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string Percorso = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuperSpia", "impostazioni.ini");
        private readonly string _modulo;
        private readonly List<(string chiave, Func<string> leggi, Action<string> scrivi)> _voci =
                new List<(string, Func<string>, Action<string>)>();
        public ImpostazioniModulo(string modulo) { _modulo = modulo; }
        public void Aggiungi(string chiave, Func<string> leggi, Action<string> scrivi) { _voci.Add((chiave, leggi, scrivi)); }
        public void Collega(string chiave, NumericUpDown n) {
            // Restored values are clamped to the control's range, so with Maximum 100 a stored 150
            // becomes 100; unparseable text changes nothing.
            Aggiungi(chiave, () => n.Value.ToString(Inv), v => {
                decimal d;
                if (decimal.TryParse(v, NumberStyles.Number, Inv, out d)) n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, d));
            });
        }
        public void Collega(string chiave, ComboBox c) {
            // Items are matched by their text; when no item matches, the current selection is
            // kept.
            Aggiungi(chiave, () => c.SelectedItem?.ToString() ?? "", v => {
                for (int i = 0; i < c.Items.Count; i++)
                    if (c.Items[i]?.ToString() == v) { c.SelectedIndex = i; return; }
            });
        }
        /// <summary>
        /// Only "1" checks the box; any other stored text unchecks it.
        /// </summary>
        public void Collega(string chiave, CheckBox c) { Aggiungi(chiave, () => c.Checked ? "1" : "0", v => c.Checked = v == "1"); }
        public void Collega(string chiave, RadioButton prima, RadioButton seconda) {
            // The pair is stored as one flag: "1" selects the first button, and anything else
            // selects the second.
            Aggiungi(chiave, () => prima.Checked ? "1" : "0", v => { if (v == "1") prima.Checked = true; else seconda.Checked = true; });
        }
        public void Collega(string chiave, CheckedListBox lista) {
            Aggiungi(chiave, () => string.Join(",", lista.CheckedIndices.Cast<int>()), v => {
                // Stored as comma-separated checked indices, with unparseable or out-of-range ones
                // dropped, so "0,2,9" on a five-item list checks 0 and 2 and unchecks the rest.
                var sel = new HashSet<int>(v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => { int i; return int.TryParse(x, NumberStyles.Integer, Inv, out i) ? i : -1; }).Where(i => i >= 0 && i < lista.Items.Count));
                if (sel.Count == 0) return;                       // mai azzerare la selezione per dati insensati
                for (int i = 0; i < lista.Items.Count; i++) lista.SetItemChecked(i, sel.Contains(i));
            });
        }
        public void Collega(string chiave, PosizioniSpiaControl posizioni) { Aggiungi(chiave, () => posizioni.Testo, v => posizioni.Testo = v); }
        public void CollegaIntervallo(DateTimePicker dal, DateTimePicker al, Func<DateTime?> ultimaEstrazione) {
            Aggiungi("Dal", () => dal.Value.ToString("yyyy-MM-dd", Inv), v => ImpostaData(dal, v));
            // The end date is saved as empty when it is on or after the latest draw. The empty
            // value then fails parsing in ImpostaData, so the control keeps its default. When the
            // latest draw date is null, the date itself is saved.
            Aggiungi("Al", () => ultimaEstrazione() is DateTime u && al.Value.Date >= u.Date ? "" : al.Value.ToString("yyyy-MM-dd", Inv),
                     v => ImpostaData(al, v));
        }
        private static void ImpostaData(DateTimePicker dtp, string v) {
            DateTime d;
            // Text not in yyyy-MM-dd form, or a date outside the picker's MinDate to MaxDate
            // range, is ignored instead of being assigned to Value.
            if (DateTime.TryParseExact(v, "yyyy-MM-dd", Inv, DateTimeStyles.None, out d) && d >= dtp.MinDate && d <= dtp.MaxDate) dtp.Value = d;
        }
        /// <summary>Legge il file e applica i valori del modulo; i valori assenti o non validi lasciano il controllo nel suo stato predefinito.</summary>
        public void Ripristina() {
            var tutto = Leggi();
            foreach (var v in _voci) {
                string valore;
                // Settings that are absent from the file are skipped, so those controls keep their
                // current state.
                if (!tutto.TryGetValue(_modulo + "." + v.chiave, out valore)) continue;
                try { v.scrivi(valore); } catch { /* valore non valido: si resta sui predefiniti */ }
            }
        }
        /// <summary>Salva le impostazioni correnti del modulo, conservando quelle degli altri.</summary>
        public void Salva() {
            try {
                var tutto = Leggi();
                foreach (var v in _voci)
                    tutto[_modulo + "." + v.chiave] = v.leggi().Replace("\r", " ").Replace("\n", " ");
                Directory.CreateDirectory(Path.GetDirectoryName(Percorso));
                // Keys are sorted ordinally and written as UTF-8 without a byte order mark.
                File.WriteAllLines(Percorso, tutto.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + x.Value), new UTF8Encoding(false));
            } catch { /* le impostazioni sono un di più: un errore di scrittura non deve mai interrompere l'analisi */ }
        }
        private static Dictionary<string, string> Leggi() {
            var risultato = new Dictionary<string, string>(StringComparer.Ordinal);
            try {
                if (!File.Exists(Percorso)) return risultato;
                foreach (string riga in File.ReadAllLines(Percorso, Encoding.UTF8)) {
                    int eq = riga.IndexOf('=');
                    // Splits at the first '=', so values may contain '='. Lines with no '=', or
                    // starting with one, are skipped, and a repeated key keeps its last value.
                    if (eq > 0) risultato[riga.Substring(0, eq)] = riga.Substring(eq + 1);
                }
            } catch { /* file danneggiato: si riparte da capo */ }
            return risultato;
        }
    }
}
