/*
 * Simulates playing a forecast on the draws that follow its event draw, paying the fixed ambata,
 * ambo and terno quotas less the 8% withholding. Each stake is split evenly among the playing
 * wheels. Each quota is divided by the number of combinations of its kind in the forecast and
 * multiplied by the number of those combinations hit. Play stops at the first colpo with any win
 * and returns the spend so far, the rounded net win and that colpo; otherwise every examined colpo
 * is charged and nothing is won.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperSpia.Model;

namespace SuperSpia.Analisi;

/// <summary>Quote del Lotto per ambata, ambo e terno e ritenuta di stato sulle vincite.</summary>
public static class SimulazioneGioco
{
    public const decimal QuotaAmbata = 11.23m;
    public const decimal QuotaAmbo = 250m;
    public const decimal QuotaTerno = 4500m;
    /// <summary>Ritenuta di stato sulle vincite (8%): si vince il 92% dell'importo.</summary>
    public const decimal Ritenuta = 0.08m;

    /// <summary>Simula il gioco di una previsione sulle estrazioni che seguono quella dell'evento. La puntata di ogni colpo è divisa fra le ruote di gioco;
    /// si gioca fino alla prima vincita o per tutti i colpi esaminati. Null se la previsione non è valida o non c'è nulla da puntare.</summary>
    public static EsitoGioco? Simula(IReadOnlyList<Estrazione> lista, PrevisioneSpia previsione, Puntate puntate)
    {
        if (!previsione.Valida) return null;
        var quantiNumeri = previsione.Numeri.Count;
        // Ambo needs two forecast numbers and terno needs three, so those stakes are zeroed and
        // left out of the spend when the forecast is shorter.
        decimal puntataAmbata = puntate.Ambata, puntataAmbo = quantiNumeri >= 2 ? puntate.Ambo : 0, puntataTerno = quantiNumeri >= 3 ? puntate.Terno : 0;
        var puntataTotale = puntataAmbata + puntataAmbo + puntataTerno;
        if (puntataTotale <= 0) return null;
        var nRuote = previsione.RuoteGioco.Count;
        // With colpo starting at 1, lista[primo + colpo] reads the draws after position primo, the
        // event's IndiceAssoluto less one.
        var primo = previsione.Evento.Estrazione.IndiceAssoluto - 1;
        decimal spesa = 0;
        for (var colpo = 1; colpo <= previsione.Evento.ColpiEsaminati; colpo++)
        {
            spesa += puntataTotale;
            var sessione = lista[primo + colpo];
            decimal incasso = 0;
            foreach (var rt in previsione.RuoteGioco)
            {
                var estratti = sessione.GetNumeri(rt);
                var esito = previsione.Numeri.Count(n => Array.IndexOf(estratti, n) >= 0);
                if (esito == 0) continue;
                // Example: 2 numbers, ambata stake 1 on one wheel, one number drawn gives 1 / 1 ×
                // 11.23 / 2 × 1 = 5.615.
                incasso += puntataAmbata / nRuote * QuotaAmbata / quantiNumeri * esito;
                // Example: 3 numbers, ambo stake 1 on one wheel, 2 drawn gives 250 / 3 × 1 ≈
                // 83.33; all 3 drawn gives 250 / 3 × 3 = 250.
                if (esito >= 2 && puntataAmbo > 0) incasso += puntataAmbo / nRuote * QuotaAmbo / Combinazioni(quantiNumeri, 2) * Combinazioni(esito, 2);
                if (esito >= 3 && puntataTerno > 0) incasso += puntataTerno / nRuote * QuotaTerno / Combinazioni(quantiNumeri, 3) * Combinazioni(esito, 3);
            }
            if (incasso > 0)
            {
                // Withholding is applied to the whole colpo's takings before rounding: 5.615 ×
                // 0.92 = 5.1658, rounded to 5.17.
                var vincita = Math.Round(incasso * (1 - Ritenuta), 2, MidpointRounding.AwayFromZero);
                return new EsitoGioco { Spesa = spesa, Vincita = vincita, ColpiGiocati = colpo };
            }
        }
        return new EsitoGioco { Spesa = spesa, Vincita = 0, ColpiGiocati = previsione.Evento.ColpiEsaminati };
    }

    private static int Combinazioni(int n, int k)
    {
        // The loop divides exactly at each step because the running value is C(n - k + i, i): C(4,
        // 2) goes to 3, then 3 × 4 / 2 = 6.
        if (k > n) return 0;
        var risultato = 1;
        for (var i = 1; i <= k; i++) risultato = risultato * (n - k + i) / i;
        return risultato;
    }
}
