/*
 * Runs the main window: on load it shows the licence status, reads the draw archive through one
 * ArchivioService instance and summarises it. From the menus it opens the browsing and analysis
 * windows, refreshes the archive, runs licence activation or opens the PDF guide. Every child
 * window is given that same service instance. The summary is rebuilt whenever the service raises
 * ArchivioCambiato, after each load attempt and after each update attempt. Each child window is
 * kept to a single instance, so a second menu click brings the open one to the front instead of
 * creating another.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using SuperSpia.Data;
using SuperSpia.Properties;

namespace SuperSpia.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// One service instance for the whole application, passed to every child window so they all
        /// work on the same loaded archive.
        /// </summary>
        private readonly ArchivioService _servizio = new ArchivioService();
        /// <summary>
        /// Currently open child windows, one per kind. Each field is set back to null when its
        /// window closes, so the next menu click builds a fresh window.
        /// </summary>
        private ConsultaForm _consulta;
        private StatisticaForm _statistica;
        private RicercaSpiaOttimaleForm _spiaOttimale;
        private RicercaSpiaRuotaOttimaleForm _spiaRuotaOttimale;

        // Risorsa incorporata nell'eseguibile.
        private const string RisorsaGuida = "SuperSpia.Guida.pdf";

        public MainForm()
        {
            InitializeComponent();
            // Rebuilds the summary whenever the service signals that the archive changed,
            // whichever window caused it.
            _servizio.ArchivioCambiato += (_, _) => AggiornaRiepilogo();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The licence text is set before the archive is read, so it is already visible if
            // loading fails and an error box appears.
            PrepareForm();
            CaricaArchivio();
        }

        private void SbloccoProgramma_Click(object sender, EventArgs e)
        {
            // Runs the activation flow with the configured file and software id. The in-memory
            // licence flag is set, and a confirmation shown, only when the follow-up check
            // succeeds.
            GestoreLicenzeBL.Activation activation = new GestoreLicenzeBL.Activation(Statiche.configFileName, Statiche.uniqueSoftwareId);
            activation.DoActivation();
            if (activation.CheckAttivazione())
            {
                Statiche.licenziato = true;
                MessageBox.Show("Attivazione terminata con successo", "Informazione", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Refreshes the labels in every case, so a failed activation leaves the trial text in
            // place.
            PrepareForm();
        }

        /// <summary>
        /// Writes the credits line and picks the licence text from the in-memory flag; it is called
        /// at load and after each activation attempt.
        /// </summary>
        private void PrepareForm()
        {
            labelNoi.Text = "Un programma di Marco e Paolo Bianchi";
            if (!Statiche.licenziato)
            {
                labelLicenseInfo1.Text = "Versione di prova. Le statistiche non sono attendibili, estrazioni mischiate";
            }
            else
            {
                labelLicenseInfo1.Text = "Licenza registrata correttamente";
            }
        }

        // --- Menu ---

        private void VoceConsulta_Click(object sender, EventArgs e) => ApriConsulta();

        /// <summary>
        /// A void-returning async handler is the event-handler form; AggiornaAsync catches errors
        /// from the update itself and reports them in a message box.
        /// </summary>
        private async void VoceAggiorna_Click(object sender, EventArgs e) => await AggiornaAsync();

        private void VoceEsci_Click(object sender, EventArgs e) => Close();

        private void VoceSpia_Click(object sender, EventArgs e) => ApriStatistica();

        private void VoceSpiaOttimale_Click(object sender, EventArgs e) => ApriSpiaOttimale();

        private void VoceSpiaRuotaOttimale_Click(object sender, EventArgs e) => ApriSpiaRuotaOttimale();

        private void VoceGuida_Click(object sender, EventArgs e) => ApriGuida();

        // --- Finestre e azioni ---

        private void CaricaArchivio()
        {
            // A read error is reported but not rethrown, so the window stays usable.
            try
            {
                _servizio.Carica();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile leggere l'archivio:\n" + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Runs even after a failed load, so the labels always show what the service currently
            // holds, which may be the empty-archive text.
            AggiornaRiepilogo();
        }

        private void AggiornaRiepilogo()
        {
            var archivio = _servizio.Archivio;
            // With no draws there is no date range to show, so the summary asks for an update and
            // the status bar shows the file path.
            if (archivio.Count == 0)
            {
                lblRiepilogo.Text = "Archivio vuoto.\r\n\r\nUsare Archivio > Aggiorna per scaricarlo.";
                lblStato.Text = _servizio.PercorsoFile;
                return;
            }

            var cultura = CultureInfo.GetCultureInfo("it-IT");
            // The range comes from the first and last entries of Estrazioni, so it is only correct
            // when those are the earliest and latest draws. Month names are always Italian, while
            // the count uses the machine's current culture.
            var primaData = archivio.Estrazioni[0].Data;
            var ultimaData = archivio.Estrazioni[archivio.Count - 1].Data;
            lblRiepilogo.Text =
                string.Format("{0:N0} estrazioni in archivio\r\n\r\n", archivio.Count) +
                "dal " + primaData.ToString("d MMMM yyyy", cultura) +
                "\r\nal " + ultimaData.ToString("d MMMM yyyy", cultura);
            // A count of unreadable lines takes precedence over the path, so skipped rows are not
            // hidden from the user.
            lblStato.Text = _servizio.RigheIgnorate > 0
                ? string.Format("{0} righe del file non interpretabili e ignorate", _servizio.RigheIgnorate)
                : _servizio.PercorsoFile;
        }

        private void ApriConsulta()
        {
            // The IsDisposed check stops a reference to an already destroyed window from being
            // reactivated.
            if (_consulta == null || _consulta.IsDisposed)
            {
                _consulta = new ConsultaForm(_servizio);
                // Show(this) makes the main window the owner, so the child stays above it and
                // closes together with it.
                _consulta.FormClosed += (_, _) => _consulta = null;
                _consulta.Show(this);
            }
            else
            {
                _consulta.Activate();
            }
        }

        private void ApriStatistica()
        {
            // Same single-instance pattern as ApriConsulta, for StatisticaForm.
            if (_statistica == null || _statistica.IsDisposed)
            {
                _statistica = new StatisticaForm(_servizio);
                _statistica.FormClosed += (_, _) => _statistica = null;
                _statistica.Show(this);
            }
            else
            {
                _statistica.Activate();
            }
        }

        private void ApriSpiaOttimale()
        {
            // Same single-instance pattern, for RicercaSpiaOttimaleForm.
            if (_spiaOttimale == null || _spiaOttimale.IsDisposed)
            {
                _spiaOttimale = new RicercaSpiaOttimaleForm(_servizio);
                _spiaOttimale.FormClosed += (_, _) => _spiaOttimale = null;
                _spiaOttimale.Show(this);
            }
            else
            {
                _spiaOttimale.Activate();
            }
        }

        private void ApriSpiaRuotaOttimale()
        {
            // Same single-instance pattern, for RicercaSpiaRuotaOttimaleForm.
            if (_spiaRuotaOttimale == null || _spiaRuotaOttimale.IsDisposed)
            {
                _spiaRuotaOttimale = new RicercaSpiaRuotaOttimaleForm(_servizio);
                _spiaRuotaOttimale.FormClosed += (_, _) => _spiaRuotaOttimale = null;
                _spiaRuotaOttimale.Show(this);
            }
            else
            {
                _spiaRuotaOttimale.Activate();
            }
        }

        private void ApriGuida()
        {
            // La guida è incorporata nell'eseguibile: viene estratta nella cartella dell'archivio e aperta.
            string percorso = Path.Combine(_servizio.Cartella, "SuperSpia_Guida.pdf");
            // Any failure, from a missing resource to a copy or launch error, ends in a warning
            // box rather than an exception.
            try
            {
                // The constant must match the manifest name of the embedded PDF; a mismatch gives
                // null and is reported as a missing guide.
                using (Stream origine = Assembly.GetExecutingAssembly().GetManifestResourceStream(RisorsaGuida))
                {
                    if (origine == null)
                        throw new FileNotFoundException("La guida non è inclusa in questa versione del programma.");

                    // Riscrive la copia estratta solo se manca o ha una dimensione diversa.
                    if (!File.Exists(percorso) || new FileInfo(percorso).Length != origine.Length)
                    {
                        // If the existing copy cannot be overwritten, the IOException is swallowed
                        // and that copy is opened. If no file exists at all, the exception reaches
                        // the outer handler.
                        try
                        {
                            using (FileStream destinazione = File.Create(percorso))
                                origine.CopyTo(destinazione);
                        }
                        catch (IOException) when (File.Exists(percorso))
                        {
                            // Copia esistente non sovrascrivibile: si apre quella.
                        }
                    }
                }

                // With a document path, Process.Start opens the file in whatever program is
                // registered for PDF files.
                Process.Start(percorso);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile aprire la guida:\n" + ex.Message, "Guida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private async Task AggiornaAsync()
        {
            // The menu item stays disabled for the whole update, so a second update cannot start
            // while one is running.
            voceAggiorna.Enabled = false;
            lblStato.Text = "Aggiornamento in corso...";
            try
            {
                // The number returned by the service is shown in the message as the count of
                // draws.
                int nuove = await _servizio.AggiornaAsync();
                MessageBox.Show(this, string.Format("Archivio aggiornato: {0:N0} estrazioni.", nuove), "Aggiornamento completato", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Aggiornamento non riuscito: l'archivio precedente è stato mantenuto.\n\n" + ex.Message, "Aggiornamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success and on failure alike: it re-enables the command and replaces the
                // "in progress" status text with the normal summary.
                voceAggiorna.Enabled = true;
                AggiornaRiepilogo();
            }
        }
    }
}
