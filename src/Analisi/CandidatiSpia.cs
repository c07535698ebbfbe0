using System.Collections.Generic;
using System.Linq;

namespace SuperSpia.Analisi;

/// <summary>Quali "spie" entrano nel test: i numeri singoli 1-90 e, volendo, le famiglie di numeri (codice di spia 101 e oltre).</summary>
public static class CandidatiSpia
{
    /// <summary>Codice di spia della prima famiglia: 101 + indice della famiglia in <see cref="FamiglieNumeri.Tutte"/>.</summary>
    public const int PrimoCodiceFamiglia = 101;

    /// <summary>I codici di spia da testare nell'ordine (prima i 90 numeri, poi le famiglie).</summary>
    public static IReadOnlyList<int> Codici(bool conFamiglie)
        => Enumerable.Range(1, 90).Concat(conFamiglie ? Enumerable.Range(PrimoCodiceFamiglia, FamiglieNumeri.Tutte.Count) : Enumerable.Empty<int>()).ToArray();

    /// <summary>La famiglia associata a un codice di spia, o null se è un numero singolo 1-90.</summary>
    public static FamigliaNumeri? Famiglia(int codice)
        => codice >= PrimoCodiceFamiglia && codice - PrimoCodiceFamiglia < FamiglieNumeri.Tutte.Count
            ? FamiglieNumeri.Tutte[codice - PrimoCodiceFamiglia]
            : null;

    /// <summary>I numeri che costituiscono la spia: 1 numero per una spia semplice, tutti i membri per una famiglia.</summary>
    public static IReadOnlyList<int> Spie(int codice) => Famiglia(codice)?.Numeri ?? [codice];

    /// <summary>Nome breve della spia: "23" per un numero, "Gemelli"/"Cadenza 3"/… per una famiglia.</summary>
    public static string Nome(int codice) => Famiglia(codice)?.NomeBreve ?? codice.ToString("00");
}
