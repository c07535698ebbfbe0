/*
 * Tests three things. The statistics window must calculate and save its settings, and the next
 * window must restore them. The grid ordering must be by type and value. The PDF guide must be
 * embedded. Windows are driven by setting their private controls and calling their private methods
 * through Dati's reflection helpers.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SuperSpia.Data;
using SuperSpia.UI;
using Xunit;

namespace SuperSpia.Tests
{
    public class FinestreTests
    {
        [Fact]
        public void Statistica_CalcolaESalvaLeImpostazioni() => Dati.SuFinestre(() =>
        {
            Dati.Prepara(Dati.SeiEstrazioni);
            var servizio = new ArchivioService();
            servizio.Carica();
            var finestra = new StatisticaForm(servizio);
            finestra.Show();
            // Sets the first spy to 5, 2 colpi and the first forecast size, as the analysis tests
            // do.
            Dati.Campo<NumericUpDown[]>(finestra, "_spie")[0].Value = 5;
            Dati.Campo<NumericUpDown>(finestra, "_nudColpi").Value = 2;
            Dati.Campo<ComboBox>(finestra, "_cmbNumeriPrevisione").SelectedIndex = 0;
            Dati.Chiama(finestra, "Calcola");

            Assert.StartsWith("Spia 05 su ", Dati.Campo<Label>(finestra, "_lblRiepilogo").Text);
            // Spy 5 comes out on 1 and 8 March, among the six draws.
            Assert.Contains("2 uscite in 6 estrazioni", Dati.Campo<Label>(finestra, "_lblRiepilogo").Text);
            var righe = Dati.Campo<DataGridView>(finestra, "_gridPrevisioni").Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue))).ToArray();
            // One row per event of spy 5; only one of them has enough history for a forecast.
            Assert.Equal(2, righe.Length);
            Assert.Contains("Ambata", righe[0]);
            Assert.Contains("storico insufficiente", righe[1]);

            // Closing saves the module's settings; the next window restores them on Load.
            finestra.Close();
            // Settings are stored as lines of the form key=value, each key prefixed with the
            // module's name.
            Assert.Contains("AnalisiSpia.Colpi=2", File.ReadAllLines(Path.Combine(Dati.Cartella, "impostazioni.ini")));
            var seconda = new StatisticaForm(servizio);
            seconda.Show();
            // Both values are restored when the second window loads.
            Assert.Equal(2, Dati.Campo<NumericUpDown>(seconda, "_nudColpi").Value);
            Assert.Equal(5, Dati.Campo<NumericUpDown[]>(seconda, "_spie")[0].Value);
            seconda.Close();
        });

        [Fact]
        public void Ordinamento_NumeriEuroDateETestiPerTipo() => Dati.SuFinestre(() =>
        {
            // Mono's DataGridView.Sort never raises SortCompare, so the test raises it as .NET does.
            var griglia = new DataGridView();
            griglia.Columns.Add("valore", "valore");
            // Attiva hooks the ordering into this grid's sort comparison.
            OrdinamentoGriglie.Attiva(griglia);
            var valori = new[] { "€ 10,33", "-", "testo", "02/01/24", "€ 2,00", "7 volte", "31/12/23", "" };
            var indici = Enumerable.Range(0, valori.Length).ToList();
            indici.Sort((i, j) =>
            {
                var e = new DataGridViewSortCompareEventArgs(griglia.Columns[0], valori[i], valori[j], i, j);
                // OnSortCompare is protected, so it is invoked by reflection; the handler writes
                // its answer into e.SortResult.
                Dati.Chiama(griglia, "OnSortCompare", e);
                return e.SortResult;
            });

            // Blanks first, then numbers by value, dates by date, text last; equal keys keep their order.
            Assert.Equal(new[] { "-", "", "€ 2,00", "7 volte", "€ 10,33", "31/12/23", "02/01/24", "testo" },
                indici.Select(i => valori[i]));
        });

        [Fact]
        public void Guida_RisorsaPdfIncorporata()
        {
            using var flusso = typeof(MainForm).Assembly.GetManifestResourceStream("SuperSpia.Guida.pdf");
            var inizio = new byte[5];
            flusso.Read(inizio, 0, 5);
            // A PDF starts with these five bytes.
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(inizio));
        }
    }
}
