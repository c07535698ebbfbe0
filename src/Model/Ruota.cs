/*
 * Defines the eleven wheels, whose integer values double as array indices in Estrazione and as
 * positions in the code table here, plus extension methods that turn a wheel into its two-letter
 * code or name and turn text back into a wheel.
 */
using System;
using System.Collections.Generic;

namespace SuperSpia.Model;

/// <summary>
/// Le 11 ruote su cui si gioca il Lotto italiano. L'ordine è quello dello
/// storico e l'indice intero serve da chiave negli array: non va cambiato.
/// </summary>
public enum Ruota
{
    /// <summary>
    /// Starting at 0 with consecutive values keeps (int)ruota a valid index from 0 to 10 into
    /// arrays sized by NumeroRuote.
    /// </summary>
    Bari = 0,       // BA
    Cagliari,       // CA
    Firenze,        // FI
    Genova,         // GE
    Milano,         // MI
    Napoli,         // NA
    Palermo,        // PA
    Roma,           // RM
    Torino,         // TO
    Venezia,        // VE
    Nazionale,      // RN
}

public static class RuotaInfo
{
    public const int NumeroRuote    = 11;
    public const int NumeriPerRuota = 5;
    public const int NumeroMassimo  = 90;   // al Lotto si gioca tra 1 e 90

    /// <summary>
    /// Enum.GetValues returns the wheels in ascending value order, Bari first and Nazionale last.
    /// </summary>
    public static readonly IReadOnlyList<Ruota> Tutte = (Ruota[])Enum.GetValues(typeof(Ruota));

    // Codici a due lettere usati nel file TAB-separato e nella maschera.
    private static readonly string[] Codici =
    {
        "BA", "CA", "FI", "GE", "MI", "NA", "PA", "RM", "TO", "VE", "RN"
    };

    /// <summary>
    /// Relies on Codici listing the codes in the same order as the enum values.
    /// </summary>
    public static string Codice(this Ruota ruota) => Codici[(int)ruota];
    public static string Nome(this Ruota ruota)   => ruota.ToString();

    /// <summary>Decodifica il codice a due lettere o il nome completo della ruota.</summary>
    public static bool TryParse(string testo, out Ruota ruota)
    {
        // On failure the out value is Bari, so only the return value tells whether parsing worked.
        ruota = Ruota.Bari;
        if (string.IsNullOrWhiteSpace(testo)) return false;

        var t = testo.Trim();
        // Lookup order: the standard codes, then the typed aliases, then the full enum names, all
        // ignoring case after trimming; for example " naz " gives Nazionale, and "roma" matches
        // only in the last loop.
        for (int i = 0; i < Codici.Length; i++)
        {
            if (string.Equals(t, Codici[i], StringComparison.OrdinalIgnoreCase))
            { ruota = (Ruota)i; return true; }
        }
        // Varianti utili per chi digita a mano.
        switch (t.ToUpperInvariant())
        {
            case "NZ":
            case "NAZ":
                ruota = Ruota.Nazionale; return true;
            case "RO":
                ruota = Ruota.Roma; return true;
        }
        foreach (var r in Tutte)
            if (string.Equals(t, r.ToString(), StringComparison.OrdinalIgnoreCase))
            { ruota = r; return true; }

        return false;
    }
}
