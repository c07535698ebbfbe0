/*
 * Pairs one draw with the wheels it was found on, and carries an Indice, a count of examined draws
 * and a text of the spy numbers that came out, all set from within the assembly. RuoteSpiaTesto
 * joins the wheel codes, so Bari and Nazionale give "BA, RN".
 */
using System.Collections.Generic;
using System.Linq;
using SuperSpia.Model;

namespace SuperSpia.Analisi;

/// <summary>Il pattern individuato: l'estrazione e le ruote spia da cui si guarda avanti.</summary>
public sealed class EventoSpia
{
    public EventoSpia(Estrazione estrazione, IReadOnlyList<Ruota> ruoteSpia)
    {
        Estrazione = estrazione;
        RuoteSpia  = ruoteSpia;
    }

    public Estrazione             Estrazione { get; }
    public int                    Indice     { get; internal set; }
    public IReadOnlyList<Ruota>   RuoteSpia  { get; }
    public int ColpiEsaminati { get; internal set; }
    public string SpieUsciteTesto { get; internal set; } = "";
	public string RuoteSpiaTesto => string.Join(", ", RuoteSpia.Select(r => r.Codice()));
}
