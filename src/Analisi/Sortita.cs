using SuperSpia.Model;

namespace SuperSpia.Analisi;

/// <summary>
/// Il risultato individuato da uno spionaggio.
/// </summary>
public sealed record Sortita(
    EventoSpia   Evento,
    int          Colpo,        // il colpo esaminato dopo l'evento
    Estrazione   Estrazione,   // la giornata di questo colpo
    Ruota        Ruota,        // ruota di cui si è letto il numero
    int          Posizione);
