/*
 * Adds click-to-sort to a DataGridView. Attiva switches every existing column to programmatic
 * sorting and hooks three grid events. A header click picks a direction and calls Ordina, and the
 * grid's SortCompare then uses Confronta. Confronta turns each cell into a typed key through
 * ChiaveDi, so numbers, dates and text each sort by their own rule. Rows added later trigger a
 * deferred re-sort on the same column and direction, and ties fall back to row index so equal
 * values keep their earlier relative order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SuperSpia.UI
{
    /// <summary>
    /// Ordinamento per colonna delle griglie di visualizzazione.
    /// Clic su un'intestazione per ordinare; secondo clic sulla stessa per invertire.
    /// A parità di valore resta l'ordine di partenza delle righe.
    /// </summary>
    public static class OrdinamentoGriglie
    {
        /// <summary>
        /// A fixed Italian culture, so parsing dates and decimal commas, and comparing text, does
        /// not depend on machine settings.
        /// </summary>
        private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");
        /// <summary>
        /// Captures the digits that start a text after optional spaces; for example, "7 volte"
        /// yields 7.
        /// </summary>
        private static readonly Regex NumeroIniziale =
            new Regex(@"^\s*(\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Colonne che al primo clic ordinano crescenti anche se numeriche.
        /// </summary>
        private static readonly HashSet<string> SempreCrescenti =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "pos" };

        /// <summary>
        /// Only columns that exist when this is called get Programmatic mode, so it must run after
        /// the grid's columns are created.
        /// </summary>
        public static void Attiva(DataGridView griglia)
        {
            foreach (DataGridViewColumn colonna in griglia.Columns)
            {
                colonna.SortMode = DataGridViewColumnSortMode.Programmatic;
            }

            griglia.ColumnHeaderMouseClick += (_, e) =>
            {
                // Right clicks and clicks on an empty grid are ignored.
                if (e.Button != MouseButtons.Left || griglia.Rows.Count == 0) return;
                var colonna = griglia.Columns[e.ColumnIndex];
                // Clicking the already sorted column flips its direction. A new column starts
                // descending when its first non-empty value is a number or a date, unless its name
                // is in SempreCrescenti. So a numeric count column opens highest first, while a
                // column named pos opens ascending.
                var verso = griglia.SortedColumn == colonna
                    ? griglia.SortOrder == SortOrder.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending
                    : ColonnaNumerica(griglia, colonna) && !SempreCrescenti.Contains(colonna.Name)
                        ? ListSortDirection.Descending
                        : ListSortDirection.Ascending;
                Ordina(griglia, colonna, verso);
            };

            griglia.SortCompare += (_, e) =>
            {
                // Equal keys are ordered by current row index, which keeps equal values in their
                // previous order; Handled replaces the grid's default comparison.
                e.SortResult = Confronta(e.CellValue1, e.CellValue2);
                if (e.SortResult == 0) e.SortResult = e.RowIndex1.CompareTo(e.RowIndex2);
                e.Handled = true;
            };

            // Le righe aggiunte dopo l'ordinamento restano in ordine.
            bool inAttesa = false;
            // inAttesa, shared by both lambdas, collapses a burst of RowsAdded events into one
            // queued re-sort. BeginInvoke runs that re-sort after the adding code returns to the
            // message loop, and it needs the window handle, hence the IsHandleCreated check.
            griglia.RowsAdded += (_, _) =>
            {
                if (inAttesa || griglia.SortedColumn == null || !griglia.IsHandleCreated) return;
                inAttesa = true;
                griglia.BeginInvoke(new System.Action(() =>
                {
                    inAttesa = false;
                    // Checked again when the call runs, because sorting may have been cleared or
                    // rows removed while it waited.
                    if (griglia.SortedColumn == null || griglia.Rows.Count <= 1) return;
                    Ordina(griglia, griglia.SortedColumn,
                        griglia.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending);
                }));
            };
        }

        private static void Ordina(DataGridView griglia, DataGridViewColumn colonna, ListSortDirection verso)
        {
            // Keeps the current row object across the sort; if the sort moved it off screen, the
            // grid scrolls to its new index. An InvalidOperationException from that scroll is
            // ignored and leaves the view as it is.
            var riga = griglia.CurrentRow;
            griglia.Sort(colonna, verso);
            colonna.HeaderCell.SortGlyphDirection = verso == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            if (riga != null && riga.Index >= 0 && !riga.Displayed)
                try { griglia.FirstDisplayedScrollingRowIndex = riga.Index; } catch (System.InvalidOperationException) { }
        }

        /// <summary>
        /// The first row with a non-empty value decides the column's type; a column whose values
        /// are all empty counts as non-numeric.
        /// </summary>
        private static bool ColonnaNumerica(DataGridView griglia, DataGridViewColumn colonna)
        {
            foreach (DataGridViewRow riga in griglia.Rows)
            {
                var chiave = ChiaveDi(riga.Cells[colonna.Index].Value);
                if (chiave.Tipo != TipoChiave.Vuoto) return chiave.Tipo == TipoChiave.Numero || chiave.Tipo == TipoChiave.Data;
            }

            return false;
        }

        // --- Chiave di ordinamento ---
        // Numeri, date e testi ordinano fra loro omogenei; fra tipi diversi vale l'ordine Vuoto, Numero, Data, Testo.

        private enum TipoChiave { Vuoto, Numero, Data, Testo }

        /// <summary>
        /// Typed sort key: Numero holds numeric values and, for dates, their tick count, so both
        /// kinds compare as doubles; Testo is filled only for text keys.
        /// </summary>
        private readonly struct Chiave
        {
            public Chiave(TipoChiave tipo, double numero = 0, string testo = "")
            {
                Tipo = tipo;
                Numero = numero;
                Testo = testo;
            }

            public TipoChiave Tipo { get; }
            public double Numero { get; }
            public string Testo { get; }
        }

        /// <summary>
        /// Keys of different kinds order by the enum, so in ascending order blanks come first and
        /// text comes last. Within one kind, text uses Italian case-insensitive comparison and the
        /// other kinds compare Numero.
        /// </summary>
        private static int Confronta(object a, object b)
        {
            var ca = ChiaveDi(a);
            var cb = ChiaveDi(b);
            if (ca.Tipo != cb.Tipo) return ca.Tipo.CompareTo(cb.Tipo);
            return ca.Tipo switch
            {
                TipoChiave.Vuoto => 0,
                TipoChiave.Testo => string.Compare(ca.Testo, cb.Testo, Italiano, CompareOptions.IgnoreCase),
                _ => ca.Numero.CompareTo(cb.Numero),
            };
        }

        private static Chiave ChiaveDi(object valore)
        {
            // Numeric cell types are used directly; any other value is handled through its string
            // form.
            switch (valore)
            {
                case null:
                    return new Chiave(TipoChiave.Vuoto);
                case int i:
                    return new Chiave(TipoChiave.Numero, i);
                case double d:
                    return new Chiave(TipoChiave.Numero, d);
                case decimal m:
                    return new Chiave(TipoChiave.Numero, (double)m);
            }

            // Le date, formato italiano: ordinando il testo "01/01/21" verrebbe prima del "31/12/20".
            string testo = valore.ToString().Trim();
            // Empty text and a lone dash count as blank and sort together with null cells.
            if (testo.Length == 0 || testo == "-") return new Chiave(TipoChiave.Vuoto);
            // With two-digit years, the century is chosen by the Italian culture's calendar.
            if (System.DateTime.TryParseExact(testo, new[] { "dd/MM/yyyy", "dd/MM/yy" }, Italiano, DateTimeStyles.None, out var data))
                return new Chiave(TipoChiave.Data, data.Ticks);
            // Numeri scritti con simbolo dell'euro, percentuale o spazi.
            string pulito = testo.Replace("€", "").Replace("%", "").Replace(" ", "").Replace("\u00A0", "");
            // NumberStyles.Number accepts Italian grouping and decimal marks, so after the symbols
            // and spaces are removed, "1.234,5 €" becomes 1234.5.
            if (pulito.Length > 0 && double.TryParse(pulito, NumberStyles.Number, Italiano, out double numero))
                return new Chiave(TipoChiave.Numero, numero);

            // Testi che iniziano con un numero ordinano per quel numero.
            var numeroIniziale = NumeroIniziale.Match(testo);
            // A text that starts with digits sorts among the numbers by those digits; any other
            // text stays a text key.
            return numeroIniziale.Success
                ? new Chiave(TipoChiave.Numero, double.Parse(numeroIniziale.Groups[1].Value, Italiano))
                : new Chiave(TipoChiave.Testo, testo: testo);
        }
    }
}
