/*
 * Starts the Windows Forms application. It enables visual styles and points the shared settings
 * path at a SuperSpia folder under the user's local application data. It then runs the activation
 * check, stores the outcome in Statiche.licenziato and opens MainForm.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SuperSpia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            /// Il file di configurazione e di attivazione
            /// si trova nella cartella locale
            /// "dati applicazioni" dell'utente
            string dataApp = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "SuperSpia");

            // Built by concatenating a backslash and the file name, so the path is settings.xml
            // inside that per-user folder.
            Statiche.configFileName = dataApp + @"\settings.xml";

            try
            {
                // Try to check if it is activated                
                GestoreLicenzeBL.Activation a = new GestoreLicenzeBL.Activation(Statiche.configFileName, Statiche.uniqueSoftwareId);
                // The flag is only set to true here. A false result leaves the default false, and
                // any exception from the constructor or the check also ends with false.
                if (a.CheckAttivazione())
                {
                    //Set the licensed flag to true
                    Statiche.licenziato = true;
                }
            }
            catch
            {
                //Set the licensed flag to false
                Statiche.licenziato = false;
            }

            Application.Run(new SuperSpia.UI.MainForm());
        }
    }
}
