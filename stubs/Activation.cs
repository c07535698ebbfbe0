/*
 * Stand-in for the licence server's client. The real server cannot be reached from here, so this
 * class always refuses: the check never passes and activation is never possible, whatever the
 * settings file, the software id or the date. The program therefore runs as the trial version.
 */
using System.Windows.Forms;

namespace GestoreLicenzeBL
{
    public class Activation
    {
        public Activation(string configFile, int softwareId)
        {
        }

        public bool CheckAttivazione() => false;

        public void DoActivation()
        {
            MessageBox.Show("Attivazione non possibile: il server delle licenze non è raggiungibile.",
                "Sblocco programma", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
