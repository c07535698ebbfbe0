/*
 * Shows five check boxes, one per draw position, all ticked at the start. If the user clears the
 * last ticked box, it is ticked again, so at least one stays ticked. Testo reads and writes the
 * choice as a comma list such as "1,3,5". Posizioni returns the chosen positions, or null when all
 * five are ticked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SuperSpia.Model;

namespace SuperSpia.UI
{
    /// <summary>
    /// Scelta delle posizioni in cui un numero può comparire da spia, uno per estratto.
    /// </summary>
    public sealed class PosizioniSpiaControl : Panel
    {
        private readonly CheckBox[] _caselle = new CheckBox[RuotaInfo.NumeriPerRuota];

        /// <summary>
        /// passo is the horizontal step between boxes, and the panel width is five steps; at the
        /// default of 44 that is 220 pixels.
        /// </summary>
        public PosizioniSpiaControl(int passo = 44)
        {
            Size = new System.Drawing.Size(passo * _caselle.Length, 24);
            var suggerimenti = new ToolTip();
            for (int i = 0; i < _caselle.Length; i++)
            {
                var casella = new CheckBox
                {
                    Text = string.Format("{0}ª", i + 1),
                    AutoSize = true,
                    Checked = true,
                    Left = i * passo,
                    Top = 2,
                };
                suggerimenti.SetToolTip(casella, string.Format("Spia ammessa come {0}° estratto", i + 1));
                casella.CheckedChanged += (_, _) =>
                {
                    // Ticks the box again when the user clears the only one left, so the selection
                    // can never be empty.
                    if (!casella.Checked && _caselle.All(x => !x.Checked)) casella.Checked = true;
                };
                _caselle[i] = casella;
                Controls.Add(casella);
            }
        }

        /// <summary>Le posizioni scelte separate da virgola.</summary>
        public string Testo
        {
            get => string.Join(",", Enumerable.Range(1, _caselle.Length).Where(p => _caselle[p - 1].Checked));
            set
            {
                // Tokens are not trimmed, so " 3" does not match position 3.
                var scelte = new HashSet<string>((value ?? "").Split(','));
                // A value naming none of positions 1 to 5, including null or empty, is ignored and
                // the boxes stay as they are.
                if (!Enumerable.Range(1, _caselle.Length).Any(p => scelte.Contains(p.ToString()))) return;
                // The wanted boxes are ticked before the others are cleared, so the at-least-one
                // rule never re-ticks a box partway through the update.
                for (int i = 0; i < _caselle.Length; i++) if (scelte.Contains((i + 1).ToString())) _caselle[i].Checked = true;
                for (int i = 0; i < _caselle.Length; i++) if (!scelte.Contains((i + 1).ToString())) _caselle[i].Checked = false;
            }
        }

        /// <summary>Le posizioni scelte, null se sono tutte.</summary>
        public IReadOnlyList<int> Posizioni
        {
            get
            {
                var scelte = Enumerable.Range(1, _caselle.Length).Where(p => _caselle[p - 1].Checked).ToArray();
                // Returns null when all boxes are ticked, which keeps a choice of every position
                // distinct from a partial list.
                return scelte.Length == _caselle.Length ? null : scelte;
            }
        }
    }
}
