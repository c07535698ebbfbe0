/*
 * The ten regional wheels plus Nazionale, eleven in all.
 */
namespace SuperSpia.Model;

/// <summary>Le ruote giocabili: le 10 ruote più la Nazionale.</summary>
public enum Ruota
{
    Bari, Cagliari, Firenze, Genova, Milano, Napoli, Palermo, Roma, Torino, Venezia, Nazionale
}
