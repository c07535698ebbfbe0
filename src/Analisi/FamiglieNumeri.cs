/*
 * Builds the fixed list of 48 families of the numbers 1-90 that can act as signal numbers, once,
 * when the type is first used. Crea adds them in a set order: twins, natural tens, cabalistic
 * tens, endings, figures, fifteens, even/odd and low/high. Tutte keeps that order. Each family's
 * position becomes its signal code, 101 plus the index, so inserting or reordering families
 * changes every later code.
 */
using System.Collections.Generic;
using System.Linq;

namespace SuperSpia.Analisi;

/// <summary>Le 48 famiglie analizzabili: gemelli, decine naturali e cabalistiche, cadenze, figure, quindicine, pari/dispari, bassi/alti.</summary>
public static class FamiglieNumeri
{
    /// <summary>
    /// Inclusive range whose count is al - dal + 1, so Da(11, 20) yields the ten numbers 11 through
    /// 20.
    /// </summary>
    private static IEnumerable<int> Da(int dal, int al) => Enumerable.Range(dal, al - dal + 1);

    private static List<FamigliaNumeri> Crea()
    {
        var f = new List<FamigliaNumeri>();
        f.Add(new FamigliaNumeri("Gemelli", "Gemelli (11, 22 … 88)", Da(1, 8).Select(i => i * 11).ToArray(), "Gemelli"));
        for (var i = 0; i < 9; i++)
            f.Add(new FamigliaNumeri("Decina naturale", $"Decina naturale {i * 10 + 1}-{i * 10 + 10}", Da(i * 10 + 1, i * 10 + 10).ToArray(), $"Decina {i * 10 + 1}-{i * 10 + 10}"));
        // Cabalistic ten 0 joins 1-9 with 90, and tens 1-8 take 10-19 through 80-89, so the nine
        // cabalistic tens cover 1-90 with each number exactly once.
        f.Add(new FamigliaNumeri("Decina cabalistica", "Decina cabalistica 0 (1-9 e 90)", Da(1, 9).Concat(new[] { 90 }).ToArray(), "Dec. cab. 0"));
        for (var i = 1; i <= 8; i++)
            f.Add(new FamigliaNumeri("Decina cabalistica", $"Decina cabalistica {i} ({i * 10}-{i * 10 + 9})", Da(i * 10, i * 10 + 9).ToArray(), $"Dec. cab. {i}"));
        for (var c = 0; c <= 9; c++)
        {
            // Ending 0 means 10, 20 … 90, so its label runs from 10 to 90; for ending 3 the label
            // reads 3, 13 … 83.
            var p = c == 0 ? 10 : c;
            var u = c == 0 ? 90 : 80 + c;
            f.Add(new FamigliaNumeri("Cadenza", $"Cadenza {c} ({p}, {p + 10} … {u})", Da(1, 90).Where(n => n % 10 == c).ToArray(), $"Cadenza {c}"));
        }
        for (var fig = 1; fig <= 9; fig++)
        {
            // (n - 1) % 9 + 1 is the repeated digit sum: 28 gives 27 % 9 + 1 = 1, as 2 + 8 = 10
            // and 1 + 0 = 1. Each figure gets ten members, so the label's indices are in range.
            var membri = Da(1, 90).Where(n => (n - 1) % 9 + 1 == fig).ToArray();
            f.Add(new FamigliaNumeri("Figura", $"Figura {fig} ({membri[0]}, {membri[1]}, {membri[2]} … {membri[membri.Length - 1]})", membri, $"Figura {fig}"));
        }
        for (var i = 0; i < 6; i++)
            f.Add(new FamigliaNumeri("Quindicina", $"Quindicina {i * 15 + 1}-{i * 15 + 15}", Da(i * 15 + 1, i * 15 + 15).ToArray(), $"Quindicina {i * 15 + 1}-{i * 15 + 15}"));
        f.Add(new FamigliaNumeri("Pari e dispari", "Numeri pari", Da(1, 90).Where(n => n % 2 == 0).ToArray(), "Pari"));
        f.Add(new FamigliaNumeri("Pari e dispari", "Numeri dispari", Da(1, 90).Where(n => n % 2 == 1).ToArray(), "Dispari"));
        f.Add(new FamigliaNumeri("Bassi e alti", "Numeri bassi (1-45)", Da(1, 45).ToArray(), "Bassi 1-45"));
        f.Add(new FamigliaNumeri("Bassi e alti", "Numeri alti (46-90)", Da(46, 90).ToArray(), "Alti 46-90"));
        return f;
    }

    /// <summary>Le 48 famiglie, in ordine stabile: il loro indice determina il codice di spia 101+indice.</summary>
    public static IReadOnlyList<FamigliaNumeri> Tutte { get; } = Crea();
}
