using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SuperSpia.UI;
using Xunit;

namespace SuperSpia.Tests
{
    public class AvvioTests
    {
        /// <summary>
        /// Runs Program.Main on the test thread; a timer in its message loop reads the main window
        /// once the archive summary is shown, then closes it.
        /// </summary>
        [Fact]
        public void Avvio_LicenzaRifiutata_ApreLaVersioneDiProva() => Dati.SuFinestre(() =>
        {
            Dati.Prepara(Dati.SeiEstrazioni);
            string licenza = null, riepilogo = null;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var finestra = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                string Testo(string nome) => finestra.Controls.Find(nome, true)[0].Text;
                if (finestra == null || Testo("lblRiepilogo") == "") return;
                timer.Stop();
                licenza = Testo("labelLicenseInfo1");
                riepilogo = Testo("lblRiepilogo");
                finestra.Close();
            };
            timer.Start();
            typeof(MainForm).Assembly.GetType("SuperSpia.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.StartsWith("Versione di prova", licenza);
            Assert.StartsWith("6 estrazioni in archivio", riepilogo);
        });
    }
}
