/*
 * Holds the settings of one spy analysis as init-only properties, so a set of parameters cannot
 * change after its object initializer has run.
 */
using System;
using System.Collections.Generic;
using SuperSpia.Model;

namespace SuperSpia.Analisi;

/// <summary>
/// Parametri dell'analisi spia.
/// </summary>
public sealed class ParametriSpia
{
    /// <summary>Data di inizio dell'intervallo.</summary>
    public DateTime Dal { get; init; }

    /// <summary>Data di fine dell'intervallo.</summary>
    public DateTime Al  { get; init; }

    public string NomeFamiglia { get; init; }

    public int SpieMinime { get; init; }

    /// <summary>Numero di colpi da esaminare.</summary>
    public int Colpi { get; init; }

    public IReadOnlyList<int> PosizioniSpia { get; init; }

    /// <summary>
    /// The lists default to empty arrays, while NomeFamiglia and PosizioniSpia have no default and
    /// stay null unless the initializer sets them.
    /// </summary>
    public IReadOnlyList<int> Spie { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Defaults that apply when the initializer omits them: true for SpieStessaRuota and
    /// ConservaSortite, 3 for NumeriPrevisione and 10 for QuantiNumeri.
    /// </summary>
    public bool                 SpieStessaRuota    { get; init; } = true;
    public int                  Mese               { get; init; }
    public int                  EstrazioneDelMese  { get; init; }
    public int                  NumeriPrevisione   { get; init; } = 3;
    public int                  UltimiCasi         { get; init; }
    public bool                 ConservaSortite    { get; init; } = true;
    public IReadOnlyList<Ruota> RuoteSpia          { get; init; } = Array.Empty<Ruota>();
    public IReadOnlyList<Ruota> RuoteGioco         { get; init; } = Array.Empty<Ruota>();
    public int QuantiNumeri { get; init; } = 10;
}
