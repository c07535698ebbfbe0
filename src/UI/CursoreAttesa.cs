/*
 * Shows the wait cursor across the whole application from construction until Dispose. Dispose then
 * restores the default cursor on the application, on every DataGridView inside each open form, and
 * under the pointer at once.
 */
using System;
using System.Windows.Forms;

namespace SuperSpia.UI
{
    /// <summary>
    /// Clessidra sul puntatore finche' l'oggetto non viene eliminato.
    /// <para>
    /// Pensato per l'uso dentro un blocco <c>using</c>: alla chiusura del blocco il cursore
    /// normale viene ripristinato su tutte le finestre aperte.
    /// </para>
    /// </summary>
    public sealed class CursoreAttesa : IDisposable
    {
        private bool _chiuso;

        public CursoreAttesa()
        {
            // UseWaitCursor keeps the hourglass on all open forms, while Cursor.Current changes
            // the cursor immediately.
            Application.UseWaitCursor = true;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            // Calls to Dispose after the first one do nothing.
            if (_chiuso) return;
            _chiuso = true;
            Application.UseWaitCursor = false;
            Cursor.Current = Cursors.Default;
            // Le griglie possono conservare la clessidra come cursore proprio: si ripristinano a mano.
            foreach (Form form in Application.OpenForms) RipristinaGriglie(form);
            // Riassegnando la posizione il sistema ricalcola il cursore sotto il puntatore,
            // senza attendere che l'utente muova il mouse.
            Cursor.Position = Cursor.Position;
        }

        /// <summary>
        /// Walks the control tree depth-first, so grids nested inside panels or other containers
        /// are reached too.
        /// </summary>
        private static void RipristinaGriglie(Control contenitore)
        {
            foreach (Control c in contenitore.Controls)
            {
                if (c is DataGridView griglia) griglia.Cursor = Cursors.Default;
                RipristinaGriglie(c);
            }
        }
    }
}
