/*
 * Carries the per-colpo stakes into the play simulation and its result back out: the total spend,
 * the net win and the colpi played.
 */
namespace SuperSpia.Analisi;

/// <summary>Puntate dell'operatore per colpo: ambata, ambo e terno (0 = non giocato), ripartite fra le ruote di gioco.</summary>
public sealed class Puntate
{
    /// <summary>Importo di ambata per colpo, diviso fra le ruote giocate.</summary>
    public decimal Ambata { get; init; }
    /// <summary>
    /// Ignored by the simulation when the forecast has fewer than two numbers.
    /// </summary>
    public decimal Ambo { get; init; }
    /// <summary>
    /// Ignored when the forecast has fewer than three numbers.
    /// </summary>
    public decimal Terno { get; init; }
}

/// <summary>Esito della simulazione di gioco su una previsione (ritenuta di stato dell'8% sulle vincite).</summary>
public sealed class EsitoGioco
{
    /// <summary>Importo complessivo puntato nei colpi giocati.</summary>
    public decimal Spesa { get; init; }
    /// <summary>Importo vinto netto di ritenuta (0 se non si vince entro i colpi giocati).</summary>
    public decimal Vincita { get; init; }
    /// <summary>Colpi giocati fino all'eventuale vincita (tutti i colpi se non si vince).</summary>
    public int ColpiGiocati { get; init; }
    /// <summary>
    /// Derived only from the rounded net win.
    /// </summary>
    public bool Vinto => Vincita > 0;
}
