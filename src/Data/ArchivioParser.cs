/*
 * Turns text lines of date, wheel code and five numbers into an ArchivioLotto and writes an
 * archive back in the same shape. Reading groups lines by date into Estrazione objects and passes
 * them to ArchivioLotto.Da; writing emits one tab-separated line per wheel that has numbers, using
 * the first date format the reader tries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SuperSpia.Model;

namespace SuperSpia.Data;

/// <summary>
/// Legge e scrive il file dell'archivio in UTF-8.
/// </summary>
public static class ArchivioParser
{
    /// <summary>
    /// Fields may be split by any mix of these characters; empty entries are removed, so runs of
    /// spaces, or a tab followed by a space, count as one separator.
    /// </summary>
    private static readonly char[]   Separatori = { '\t', ' ', ';', ',' };
    /// <summary>
    /// Tried with the invariant culture and matched against the whole field, so a date carrying a
    /// time part makes the line invalid.
    /// </summary>
    private static readonly string[] FormatiData =
    {
        "yyyy/MM/dd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyyMMdd",
        "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy",
        "yyyy/M/d",   "yyyy-M-d",
        "d/M/yyyy",   "d-M-yyyy",   "d.M.yyyy",
    };

    // ---------------------------------------------------------------
    // Lettura
    // ---------------------------------------------------------------

    public static ArchivioLotto Carica(string percorso, out int righeIgnorate)
    {
        // A byte order mark, when present, overrides the UTF-8 default.
        using var reader = new System.IO.StreamReader(percorso, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return Leggi(reader, out righeIgnorate);
    }

    public static ArchivioLotto Leggi(System.IO.TextReader reader, out int righeIgnorate)
    {
        var collezione = new Dictionary<DateTime, Estrazione>();
        righeIgnorate = 0;

        string? riga;
        while ((riga = reader.ReadLine()) != null)
        {
            // Blank lines and lines starting with # are skipped without being counted; only lines
            // that fail parsing add to righeIgnorate.
            if (string.IsNullOrWhiteSpace(riga) || riga.TrimStart().StartsWith("#", StringComparison.Ordinal))
                continue;

            if (!TryParseRiga(riga, out var data, out var ruota, out var numeri))
            {
                righeIgnorate++;
                continue;
            }

            // Lines with the same date are merged into one Estrazione, and a second line for the
            // same date and wheel overwrites the first, so ArchivioLotto.Da never receives
            // duplicate dates.
            if (!collezione.TryGetValue(data, out var estrazione))
            {
                estrazione = new Estrazione(data);
                collezione[data] = estrazione;
            }
            estrazione.SetNumeri(ruota, numeri);
        }

        return ArchivioLotto.Da(collezione.Values);
    }

    private static bool TryParseRiga(string riga, out DateTime data, out Ruota ruota, out int[] numeri)
    {
        data   = default;
        ruota  = Ruota.Bari;
        numeri = new int[RuotaInfo.NumeriPerRuota];

        var campi = riga.Split(Separatori, StringSplitOptions.RemoveEmptyEntries);
        // At least seven fields are needed: date, wheel and five numbers. Any further fields are
        // ignored.
        if (campi.Length < 2 + RuotaInfo.NumeriPerRuota) return false;

        if (!DateTime.TryParseExact(campi[0], FormatiData, CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
            return false;

        if (!RuotaInfo.TryParse(campi[1], out ruota))
            return false;

        for (int i = 0; i < RuotaInfo.NumeriPerRuota; i++)
        {
            // A number outside 0 to 90 rejects the whole line, not just that number.
            if (!int.TryParse(campi[2 + i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                || n < 0 || n > RuotaInfo.NumeroMassimo)
                return false;
            numeri[i] = n;
        }
        return true;
    }

    // ---------------------------------------------------------------
    // Scrittura
    // ---------------------------------------------------------------

    /// <summary>
    /// Scrive l'archivio in formato TAB. Le ruote sono esportate in ordine
    /// alfabetico del codice.
    /// La scrittura passa da un file temporaneo: non si rischia mai un archivio mezzo salvato.
    /// </summary>
    public static void Salva(ArchivioLotto archivio, string percorso)
    {
        var temporaneo = percorso + ".tmp";

        // Ordinal order of the codes puts RN between RM and TO, so Nazionale is written ninth, not
        // last.
        var ordineRuote = RuotaInfo.Tutte
            .OrderBy(r => r.Codice(), StringComparer.Ordinal)
            .ToArray();

        using (var writer = new System.IO.StreamWriter(temporaneo, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            // Lines end with a single line feed, whatever the platform default.
            writer.NewLine = "\n";
            foreach (var e in archivio.Estrazioni)
            {
                var data = e.Data.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                foreach (var ruota in ordineRuote)
                {
                    // An all-zero wheel produces no line, which on reading leaves that wheel at
                    // zero again.
                    if (!e.RuotaPresente(ruota)) continue;     // ruota senza numeri in questa data
                    var n = e.GetNumeri(ruota);
                    writer.WriteLine(string.Join("\t",
                        data,
                        ruota.Codice(),
                        n[0].ToString(CultureInfo.InvariantCulture),
                        n[1].ToString(CultureInfo.InvariantCulture),
                        n[2].ToString(CultureInfo.InvariantCulture),
                        n[3].ToString(CultureInfo.InvariantCulture),
                        n[4].ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        // File.Replace swaps in the new file and keeps the previous one as .bak; when no archive
        // exists yet, the temporary file is simply renamed.
        if (System.IO.File.Exists(percorso))
            System.IO.File.Replace(temporaneo, percorso, percorso + ".bak", ignoreMetadataErrors: true);
        else
            System.IO.File.Move(temporaneo, percorso);
    }
}
