using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SuperSpia.Data;
using SuperSpia.UI;
using Xunit;

namespace SuperSpia.Tests
{
    /// <summary>
    /// Both searches on the six draws, 2 colpi and 1-number forecasts on Bari: only 5 and 10 come
    /// out more than once, so only they have concluded forecasts. The windows are left undisposed:
    /// under Mono, disposing a ranking grid clears its selection and reruns the detail analysis
    /// on grids already disposed, which ends in an error box.
    /// </summary>
    public class RicercaTests
    {
        private static string[][] Classifica(Form finestra)
        {
            Dati.Campo<NumericUpDown>(finestra, "_nudColpi").Value = 2;
            Dati.Campo<ComboBox>(finestra, "_cmbNumeriPrevisione").SelectedIndex = 0;
            Dati.Campo<NumericUpDown>(finestra, "_nudMinimoPrevisioni").Value = 0;
            Dati.Attendi(() => (Task)Dati.Chiama(finestra, "CalcolaClassificaAsync"));
            return Dati.Campo<DataGridView>(finestra, "_gridClassifica").Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue.ToString()).ToArray())
                .ToArray();
        }

        [Fact]
        public void SpiaOttimale_ClassificaPerCopertura() => Dati.SuFinestre(() =>
        {
            Dati.Prepara(Dati.SeiEstrazioni);
            var servizio = new ArchivioService();
            servizio.Carica();
            var finestra = new RicercaSpiaOttimaleForm(servizio);
            finestra.Show();
            var righe = Classifica(finestra);

            // Both cover 100 %: 10 has two concluded forecasts and one still in play, 5 has one.
            Assert.Equal(2, righe.Length);
            Assert.Equal(new[] { "1", "10", "4", "2", "2", "100,0 %", "0,0 %", "0,0 %", "10" }, righe[0]);
            Assert.Equal(new[] { "2", "05", "2", "1", "1", "100,0 %", "0,0 %", "0,0 %", "" }, righe[1]);
        });

        [Fact]
        public void SpiaERuotaOttimale_ClassificaPerRendimento() => Dati.SuFinestre(() =>
        {
            Dati.Prepara(Dati.SeiEstrazioni);
            var servizio = new ArchivioService();
            servizio.Carica();
            var finestra = new RicercaSpiaRuotaOttimaleForm(servizio);
            finestra.Show();
            var righe = Classifica(finestra);

            // 5 spends 1 € and wins 10,33 €; 10 spends 1 + 2 € and wins twice.
            Assert.Equal(2, righe.Length);
            Assert.Equal(new[] { "1", "05", "Bari", "Bari", "1", "100,0 %", "0,0 %", "0,0 %", "€ 1,00", "€ 10,33", "+€ 9,33", "1033 %", "" }, righe[0]);
            Assert.Equal(new[] { "2", "10", "Bari", "Bari", "2", "100,0 %" }, righe[1].Take(6));
            Assert.Equal(new[] { "€ 3,00", "€ 20,66", "+€ 17,66", "689 %", "10" }, righe[1].Skip(8));
        });
    }
}
