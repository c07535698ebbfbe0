/*
 * Writes a DataGridView to a PDF file by printing it with a PrintDocument aimed at the Windows PDF
 * printer with print-to-file turned on. Disponibile reports whether that printer is installed.
 * Esporta collects the visible columns and rows and sets up an A4 landscape page. Its PrintPage
 * handler draws the title, column headings, rows and footer, and keeps the next row index and the
 * page number in captured variables that carry across pages. AttendiFileAsync polls a path until
 * the file is non-empty and can be opened exclusively, or until a timeout passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SuperSpia.UI
{
    /// <summary>
    /// Esportazione in PDF di griglie. Il PDF si ottiene stampando sulla stampante
    /// virtuale di sistema "Microsoft Print to PDF".
    /// </summary>
    internal static class EsportazionePdf
    {
        /// <summary>Nome della stampante virtuale PDF fornita da Windows.</summary>
        public const string StampantePdf = "Microsoft Print to PDF";

        public static bool Disponibile
        {
            get
            {
                // Printer names are compared ignoring case.
                return PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Any(p => string.Equals(p, StampantePdf, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Scrive il PDF della griglia con il titolo e le righe di intestazione nella parte alta
        /// della prima pagina. Stampa le colonne visibili nell'ordine di visualizzazione, con i
        /// colori di riga e i valori formattati delle celle, spezzando su piu' pagine quando non
        /// c'e' piu' spazio verticale; ogni pagina ha un piede con data di esportazione e numero.
        /// </summary>
        public static void Esporta(string percorso, string titolo, IReadOnlyList<string> intestazione, DataGridView griglia)
        {
            // Ordering by DisplayIndex reproduces the column order the user sees, which can differ
            // from the order of the collection.
            List<DataGridViewColumn> colonne = griglia.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            // IsNewRow excludes the empty entry row a grid shows when adding rows is allowed.
            List<DataGridViewRow> righe = griglia.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .ToList();

            // A file left from an earlier export is removed first, so it cannot pass the existence
            // and size checks in AttendiFileAsync.
            if (File.Exists(percorso)) File.Delete(percorso);

            // Both counters live outside the PrintPage handler so their values carry over from one
            // page to the next. prossimaRiga is the first row not yet printed.
            int prossimaRiga = 0;
            int pagina = 0;

            using (PrintDocument doc = new PrintDocument())
            using (Font fontTitolo = new Font("Segoe UI", 14F, FontStyle.Bold))
            using (Font fontTesto = new Font("Segoe UI", 8.5F))
            using (Font fontIntestazione = new Font("Segoe UI", 8F, FontStyle.Bold))
            using (Font fontCella = new Font("Segoe UI", 8F))
            using (Font fontPiede = new Font("Segoe UI", 7.5F))
            using (StringFormat formatoCella = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            {
                doc.DocumentName = titolo;
                doc.PrinterSettings.PrinterName = StampantePdf;
                doc.PrinterSettings.PrintToFile = true;
                doc.PrinterSettings.PrintFileName = percorso;
                // StandardPrintController prints without the progress dialog that a PrintDocument
                // shows by default.
                doc.PrintController = new StandardPrintController();
                doc.DefaultPageSettings.Landscape = true;
                doc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
                // A4 is used only if the printer lists it; otherwise the printer's default paper
                // stays.
                foreach (PaperSize formato in doc.PrinterSettings.PaperSizes)
                {
                    if (formato.Kind == PaperKind.A4)
                    {
                        doc.DefaultPageSettings.PaperSize = formato;
                        break;
                    }
                }
                // Computed once, so every page's footer shows the same time.
                string esportato = "Esportato il " + DateTime.Now.ToString("dd/MM/yyyy HH:mm");

                doc.PrintPage += (_, e) =>
                {
                    Graphics g = e.Graphics;
                    Rectangle area = e.MarginBounds;
                    float y = area.Top;
                    pagina++;

                    // The first page carries the large title and the header lines, wrapped to the
                    // page width. Later pages repeat only the title, in a small bold font.
                    if (pagina == 1)
                    {
                        g.DrawString(titolo, fontTitolo, Brushes.Black, area.Left, y);
                        y += fontTitolo.GetHeight(g) + 6;
                        foreach (string riga in intestazione)
                        {
                            SizeF dimensioneRiga = g.MeasureString(riga, fontTesto, area.Width);
                            g.DrawString(riga, fontTesto, Brushes.Black,
                                new RectangleF(area.Left, y, area.Width, dimensioneRiga.Height));
                            y += dimensioneRiga.Height + 1;
                        }
                        y += 8;
                    }
                    else
                    {
                        g.DrawString(titolo, fontIntestazione, Brushes.Black, area.Left, y);
                        y += fontIntestazione.GetHeight(g) + 6;
                    }

                    float pesoTotale = colonne.Sum(c => c.FillWeight);
                    // The printable width is split in proportion to FillWeight. For example,
                    // weights of 160 and five of 100 total 660, so on a 1089-unit A4 landscape
                    // area the first column is about 264 wide and each other column about 165.
                    float[] larghezze = colonne.Select(c => area.Width * c.FillWeight / pesoTotale).ToArray();
                    float altezzaRiga = fontCella.GetHeight(g) * 1.6f;
                    // Space kept free at the bottom of the page for the footer line.
                    float piede = fontPiede.GetHeight(g) + 6;

                    using (Pen penna = new Pen(Color.FromArgb(190, 190, 190), 0.5f))
                    {
                        float x = area.Left;
                        // The heading band is redrawn at the top of every page.
                        g.FillRectangle(Brushes.Gainsboro, area.Left, y, area.Width, altezzaRiga);
                        for (int j = 0; j < colonne.Count; j++)
                        {
                            RectangleF cella = new RectangleF(x, y, larghezze[j], altezzaRiga);
                            g.DrawString(colonne[j].HeaderText, fontIntestazione, Brushes.Black, cella, formatoCella);
                            g.DrawRectangle(penna, x, y, larghezze[j], altezzaRiga);
                            x += larghezze[j];
                        }
                        y += altezzaRiga;

                        // Rows are printed while a whole row still fits above the footer. When the
                        // loop stops, prossimaRiga points at the first row for the next page.
                        while (prossimaRiga < righe.Count && y + altezzaRiga <= area.Bottom - piede)
                        {
                            DataGridViewRow riga = righe[prossimaRiga++];
                            // An unset (empty) row colour falls back to a white background and
                            // black text.
                            Color sfondo = riga.DefaultCellStyle.BackColor.IsEmpty ? Color.White : riga.DefaultCellStyle.BackColor;
                            Color testo = riga.DefaultCellStyle.ForeColor.IsEmpty ? Color.Black : riga.DefaultCellStyle.ForeColor;
                            using (SolidBrush pennello = new SolidBrush(sfondo))
                            using (SolidBrush pennelloTesto = new SolidBrush(testo))
                            {
                                g.FillRectangle(pennello, area.Left, y, area.Width, altezzaRiga);
                                x = area.Left;
                                for (int j = 0; j < colonne.Count; j++)
                                {
                                    // Cells are looked up by the column's Index, not its position
                                    // in colonne, because the two differ once columns are
                                    // reordered. FormattedValue gives the text as the grid formats
                                    // it.
                                    string valore = riga.Cells[colonne[j].Index].FormattedValue?.ToString() ?? "";
                                    // Inset by 2 on each side so the text does not touch the
                                    // borders; long text is cut to one line with an ellipsis.
                                    RectangleF cella = new RectangleF(x + 2, y, larghezze[j] - 4, altezzaRiga);
                                    g.DrawString(valore, fontCella, pennelloTesto, cella, formatoCella);
                                    g.DrawRectangle(penna, x, y, larghezze[j], altezzaRiga);
                                    x += larghezze[j];
                                }
                            }
                            y += altezzaRiga;
                        }
                    }

                    float yPiede = area.Bottom - fontPiede.GetHeight(g);
                    g.DrawString(esportato, fontPiede, Brushes.Gray, area.Left, yPiede);
                    string numero = "Pagina " + pagina;
                    SizeF dimensioneNumero = g.MeasureString(numero, fontPiede);
                    g.DrawString(numero, fontPiede, Brushes.Gray, area.Right - dimensioneNumero.Width, yPiede);

                    // Another page is requested while rows remain.
                    e.HasMorePages = prossimaRiga < righe.Count;
                };

                // Print raises PrintPage for each page. The PDF itself is produced by the printer,
                // so AttendiFileAsync can be used to wait until it appears.
                doc.Print();
            }
        }

        /// <summary>
        /// Attende, per al massimo i secondi indicati, che il file esista, non sia vuoto e si possa
        /// aprire in modo esclusivo. Allo scadere restituisce se il file esiste.
        /// </summary>
        public static async Task<bool> AttendiFileAsync(string percorso, int secondi = 15)
        {
            // With the default 15 seconds and 250 ms pauses, the check runs about 60 times.
            DateTime limite = DateTime.Now.AddSeconds(secondi);
            while (DateTime.Now < limite)
            {
                // Only IOException is retried; other exceptions, such as
                // UnauthorizedAccessException, leave the method.
                try
                {
                    // Esiste e ha contenuto utilizzabile
                    if (File.Exists(percorso) && new FileInfo(percorso).Length > 0)
                    {
                        // FileShare.None throws IOException while another process still holds the
                        // file, and the catch turns that into another try.
                        using (File.Open(percorso, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            return true;
                        }
                    }
                }
                catch (IOException)
                { /* ancora bloccato: si riprova */ }

                await Task.Delay(250);
            }
            // On timeout only existence is reported, so an empty or still-locked file counts as
            // true.
            return File.Exists(percorso);
        }
    }
}
