/*
 * Finds the draws in a date window where chosen spy numbers come out on the spy wheels, then
 * tallies what the play wheels produce over the following draws. Calcola checks the parameters,
 * locates the window with a binary search on the date-sorted archive, applies the month and
 * position filters, and builds one EventoSpia per matching draw. With ConservaSortite set, Esamina
 * records each event's following draws in a shared array of StatisticaNumero indexed by number,
 * which is then ranked. CalcolaPrevisioni then sweeps the events in date order, builds each
 * forecast only from draws up to that event, and scores it with Verifica against the event's own
 * examined draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperSpia.Model;

namespace SuperSpia.Analisi
{
	/// <summary>
	/// A first hit of a forecast: the draw after the event (1 for the next draw), its date and its
	/// wheel; Verifica fills one each for the first ambata, ambo and terno.
	/// </summary>
	public sealed record class Esito(int Colpo, DateTime Data, Ruota Ruota);
	// =============================================================================
	// ANALISI SPIA
	//
	// Il periodo va dall'estrazione della data “dal” a quella della data “al”,
	// entrambe comprese: si confrontano le date, non l'orario.
	//
	//	Eventi            = le ESTRAZIONI dentro il periodo in cui una SPIA esce
	//	                    su una delle ruote spia → “Eventi spia esaminati”
	//
	//	Per ogni evento si esaminano le estrazioni successive sulle ruote di
	//	gioco, fino ai colpi richiesti o alla fine del periodo.
	//
	//	Un numero conta nei “casi positivi” una sola volta per evento,
	//	anche se compare su più ruote di gioco, caselle o colpi.
	//	La sortita invece si registra su OGNI ruota e casella, perché lì è
	//	utile sapere dove.
	// =============================================================================

	public sealed class StatisticaNumero
	{
		/// <summary>
		/// Filled only through Aggiungi by Esamina, which walks the draws in archive order, so the
		/// list stays chronological.
		/// </summary>
		private readonly List<Sortita> _sortite = new List<Sortita>();

		public StatisticaNumero(int numero) => Numero = numero;

		public int Numero { get; }

		/// <summary>Tutte le volte che esce, in ordine cronologico. Il conteggio è la Sortite.Count.</summary>
		public IReadOnlyList<Sortita> Sortite => _sortite;

		/// <summary>
		/// Eventi in cui il numero è uscito almeno una volta: più sortite nello
		/// stesso evento contano una volta sola.
		/// </summary>
		public int CasiPositivi { get; internal set; }

		internal void Aggiungi(Sortita s) => _sortite.Add(s);
	}

	/// <summary>
	/// La previsione di un evento spia.
	/// <para>
	/// Si tengono i NumeriPrevisione numeri usciti più spesso sulle ruote di gioco
	/// nei colpi degli eventi precedenti, a pari sortite quello uscito nel maggior
	/// numero di eventi diversi.
	/// </para>
	/// <para>
	/// Il mazzo si verifica poi sui colpi esaminati dell'evento stesso.
	/// </para>
	/// </summary>
	public sealed class PrevisioneSpia
  {
    /// <summary>
    /// The hit counters and first hits start at zero and null; Verifica sets them afterwards, and
    /// only when the forecast is valid.
    /// </summary>
    public PrevisioneSpia(EventoSpia evento, IReadOnlyList<int> numeri,
      IReadOnlyList<Ruota> ruoteGioco, bool inCorso)
    {
      Evento = evento;
      Numeri = numeri;
      RuoteGioco = ruoteGioco;
      InCorso = inCorso;
    }

    public EventoSpia Evento { get; }
    /// <summary>I NumeriPrevisione numeri giocati, dal più uscito in poi.</summary>
    public IReadOnlyList<int> Numeri { get; }
    /// <summary>Le ruote sulle quali sono stati raccolti: il mazzo giocato è il loro.</summary>
    public IReadOnlyList<Ruota> RuoteGioco { get; }
    /// <summary>
    /// Vero se l'evento non ha raggiunto i colpi richiesti entro la fine del periodo.
    /// </summary>
    public bool InCorso { get; }
    /// <summary>
    /// False when fewer than NumeriPrevisione numbers had any sortita in earlier events; an example
    /// is the first event, which has no earlier draws.
    /// </summary>
    public bool Valida => Numeri.Count > 0;
    public int Ambate { get; internal set; }
    public int Ambi { get; internal set; }
    public int Terni { get; internal set; }
    public Esito PrimaAmbata { get; internal set; }
    public Esito PrimoAmbo { get; internal set; }
    public Esito PrimoTerno { get; internal set; }

    /// <summary>
    /// Example: 5, 23, 41 gives "05 - 23 - 41".
    /// </summary>
    public string NumeriTesto => Valida
      ? string.Join(" - ", Numeri.Select(n => n.ToString("00")))
      : "";
  }

  public sealed class RisultatoSpia
	{
		/// <summary>
		/// Calcola passes eventi and previsioni aligned index by index, both cut to the same
		/// UltimiCasi when that applies.
		/// </summary>
		public RisultatoSpia(ParametriSpia parametri, int estrazioniNellIntervallo, IReadOnlyList<EventoSpia> eventi,
								IReadOnlyList<StatisticaNumero> classifica, int pariMeritoEsclusi, IReadOnlyList<PrevisioneSpia> previsioni)
		{
      Previsioni = previsioni;
      Parametri = parametri;
			EstrazioniNellIntervallo = estrazioniNellIntervallo;
			Eventi = eventi;
			Classifica = classifica;
			PariMeritoEsclusi = pariMeritoEsclusi;
		}

		public ParametriSpia Parametri { get; }

		/// <summary>Quante estrazioni cadono nell'intervallo richiesto.</summary>
		public int EstrazioniNellIntervallo { get; }

		/// <summary>Gli eventi trovati, in ordine cronologico: solo gli ultimi, se così richiesto.</summary>
		public IReadOnlyList<EventoSpia> Eventi { get; }
    /// <summary>Le previsioni di sortite, una per evento, nello stesso ordine.</summary>
    public IReadOnlyList<PrevisioneSpia> Previsioni { get; }

    /// <summary>La classifica elencata: al più i QuantiNumeri richiesti.</summary>
    public IReadOnlyList<StatisticaNumero> Classifica { get; }

		/// <summary>Numeri tenuti fuori perché a pari merito col peggiore della classifica.</summary>
		public int PariMeritoEsclusi { get; }

    /// <summary>Gli eventi per i quali l'analisi ha raggiunto i colpi richiesti.</summary>
    public int EventiCompleti =>
      Eventi.Count(e => e.ColpiEsaminati == Parametri.Colpi);

    /// <summary>
    /// L'ultimo evento, se i suoi colpi esaminati non hanno raggiunto quelli
    /// richiesti; altrimenti null.
    /// </summary>
    public EventoSpia EventoInCorso =>
      Eventi.Count > 0 && Eventi[Eventi.Count - 1].ColpiEsaminati < Parametri.Colpi ?
      Eventi[Eventi.Count - 1] : null;
  }

	public static class AnalisiSpia
	{

    /// <summary>Il numero massimo di numeri spia.</summary>
    public const int MassimoSpie = 5;
    /// <summary>
    /// Bounds for NumeriPrevisione; they match the 1 to 4 that Valida checks.
    /// </summary>
    public const int MinimoNumeriPrevisione = 1;
    public const int MassimoNumeriPrevisione = 4;
    public const int MassimaEstrazioneDelMese = 19;
    /// <summary>
    /// Value of EstrazioneDelMese for the last draw of the month; 0 means no filter. Example: list
    /// index 20 is above 19, so EstrazioneDelMeseDaVoce maps it to -1, while index 3 stays 3.
    /// </summary>
    public const int UltimaDelMese = -1;

    /// <summary>Traduce la voce del riquadro nel numero che la rappresenta in archivio.</summary>
    public static int EstrazioneDelMeseDaVoce(int indice) =>
      indice > MassimaEstrazioneDelMese ? UltimaDelMese : indice;

    /// <summary>Le voci del filtro per estrazione del mese nell'ordine del riquadro.</summary>
    public static IReadOnlyList<string> VociEstrazioneDelMese { get; } = new List<string>
    {
      "Tutte le estrazioni"
    }
    .Concat(Enumerable.Range(1, MassimaEstrazioneDelMese).Select(n => $"{n}ª del mese"))
    .Concat(new[] { "Ultima del mese" })
    .ToArray();

		/// <summary>
		/// Per quali posizioni può uscire la spia: “spia solo in 3ª posizione” per
		/// una posizione sola, “spia solo nelle posizioni 3ª, 4ª, 5ª” per più d'una.
		/// </summary>
		public static string DescrizionePosizioni(IReadOnlyList<int> posizioni) =>
			posizioni.Count == 1
			? $"spia solo in {posizioni[0]}ª posizione"
			: "spia solo nelle posizioni " + string.Join(", ", posizioni.Select(x => x + "ª"));

    /// <summary>
    /// Spy positions that are not allowed are set to 0 in the array from GetNumeri. Every spy is
    /// between 1 and 90, so a zeroed slot never matches a spy. With consentite null, all positions
    /// count.
    /// </summary>
    private static int[] NumeriSpia(Estrazione e, Ruota r, bool[] consentite)
	{
		var n = e.GetNumeri(r);
		if (consentite != null)
			for (int i = 0; i < n.Length; i++)
				if (!consentite[i]) n[i] = 0;
		return n;
	}

    /// <summary>Il nome dell'estrazione del mese, per esteso.</summary>
    public static string NomeEstrazioneDelMese(int estrazione) =>
      estrazione == UltimaDelMese ? "ultima estrazione del mese" : $"{estrazione}ª estrazione del mese";

    /// <summary>
    /// Dice se l'estrazione è l'ultima del suo mese: la successiva è già di un
    /// altro mese, oppure non c'è e il mese è ormai finito.
    /// </summary>
    private static bool EUltimaDelMese(IReadOnlyList<Estrazione> lista, int pos)
    {
      // Relies on date order, so the next entry is the next draw. The year test covers a gap in
      // the archive that lands on the same month of a later year.
      var data = lista[pos].Data;
      if (pos + 1 < lista.Count)
      {
        var dopo = lista[pos + 1].Data;
        return dopo.Month != data.Month || dopo.Year != data.Year;
      }
      // È l'ultima dell'archivio: lo è del mese solo se il mese è già trascorso.
      return DateTime.Today > new DateTime(data.Year, data.Month, DateTime.DaysInMonth(data.Year, data.Month));
    }

    /// <summary>
    /// Requires the draws to be sorted by date. IndiceAssoluto must be each draw's 1-based position
    /// in the list, because the binary search and Posizione both rely on it.
    /// </summary>
    public static RisultatoSpia Calcola(ArchivioLotto archivio, ParametriSpia p)
		{
			if (archivio == null) throw new ArgumentNullException(nameof(archivio));
			if (p == null) throw new ArgumentNullException(nameof(p));

			// Throws ArgumentException with the message of the first broken rule, before any work
			// is done.
			Valida(p);

			var lista = archivio.Estrazioni;

			// Il periodo è compreso fra le due date, estremi inclusi: “al” si porta
			// al giorno dopo, così l'estrazione di quella giornata resta dentro.
			int inizio = PrimaPosizioneDa(lista, p.Dal.Date);
			// Example: Al = 10 March searches for the first draw on or after 11 March, so one less
			// is the last draw dated up to 10 March. If no draw falls in the window, the loop does
			// not run.
			int fine = PrimaPosizioneDa(lista, p.Al.Date.AddDays(1)) - 1;

			// Indexed directly by the drawn number. Slot 0 stays null, and a slot is created on a
			// number's first sortita.
			var statistiche = new StatisticaNumero[91];
			var eventi = new List<EventoSpia>();
			// SpieMinime 0 means every spy must come out. Example: spies 5, 23, 41 with SpieMinime
			// 2 accept any two of them.
			int minime = p.SpieMinime == 0 ? p.Spie.Count : p.SpieMinime;
			bool[] consentite = null;
			// Turns the 1-based positions into a mask of five slots. Example: {3, 5} allows
			// indexes 2 and 4.
			if (p.PosizioniSpia != null)
			{
				consentite = new bool[RuotaInfo.NumeriPerRuota];
				foreach (int x in p.PosizioniSpia) consentite[x - 1] = true;
			}
			for (int pos = inizio; pos <= fine; pos++)
			{
				var e = lista[pos];
				// These filters only choose which draws can be events; the draws that follow an
				// event are examined whatever their month.
				if (p.Mese != 0 && e.Data.Month != p.Mese) continue;

				if (p.EstrazioneDelMese > 0 && e.IndiceMensile != p.EstrazioneDelMese) continue;
				if (p.EstrazioneDelMese == UltimaDelMese && !EUltimaDelMese(lista, pos)) continue;

				List<Ruota> spieUscite;
				// The minimum must be reached on a single wheel. With minime 2, spy 5 on one wheel
				// and 23 on another does not qualify here.
				if (p.SpieStessaRuota)
				{
					spieUscite = p.RuoteSpia.Where(r => ContaSpie(NumeriSpia(e, r, consentite), p.Spie) >= minime).ToList();
					if (spieUscite.Count == 0) continue;
				}
				else
				{
					// Spies are pooled across the spy wheels, and each counts once if it is on any
					// of them, so the case above qualifies. Every spy wheel holding at least one
					// spy is then listed.
					int spieSulColpo = p.Spie.Count(s => p.RuoteSpia.Any(r => Array.IndexOf(NumeriSpia(e, r, consentite), s) >= 0));
					if (spieSulColpo < minime) continue;
					spieUscite = p.RuoteSpia.Where(r => NumeriSpia(e, r, consentite).Any(p.Spie.Contains)).ToList();
				}

				// Indice is the position among all events found, set before any cut to UltimiCasi.
				// The text gives each wheel's code with the spies seen on it, and separates wheels
				// with two spaces.
				var evento = new EventoSpia(e, spieUscite)
				{
					Indice = eventi.Count,
					SpieUsciteTesto = string.Join("  ", spieUscite.Select(r =>
						RuotaInfo.Codice(r) + ": " + string.Join("-",
							p.Spie.Where(s => Array.IndexOf(NumeriSpia(e, r, consentite), s) >= 0).Select(s => s.ToString("00"))))),
				};

				// Without ConservaSortite nothing is tallied, but ColpiEsaminati is still set to
				// the draws left in the window, capped at Colpi. Example: Colpi 10 with 3 draws
				// left gives 3. CalcolaPrevisioni and Verifica depend on this value.
				if (p.ConservaSortite)
					Esamina(lista, pos, fine, evento, p.RuoteGioco, p.Colpi, statistiche);
				else
					evento.ColpiEsaminati = Math.Max(0, Math.Min(p.Colpi, fine - pos));

				eventi.Add(evento);
			}

			// Sorts by most sortite, then by most events containing the number, then by lowest
			// number.
			var ordinate = statistiche.Where(s => s != null)
				   .OrderByDescending(s => s.Sortite.Count).ThenByDescending(s => s.CasiPositivi).ThenBy(s => s.Numero)
				   .ToList();

			// La classifica si ferma ai QuantiNumeri richiesti.
			var classifica = ordinate.Take(p.QuantiNumeri).ToList();

			// Quanti sono stati tenuti fuori perché a pari merito col peggiore: valore
			// informativo, non decide chi compare in classifica.
			int pariMeritoEsclusi = classifica.Count == 0 ? 0 :
				ordinate.Skip(classifica.Count).Count(s => s.Sortite.Count == classifica[classifica.Count - 1].Sortite.Count);

			// Forecasts are computed on the full event list, so later events still use every
			// earlier one. Example: 12 events with UltimiCasi 5 keep events and forecasts at
			// indexes 7 to 11.
			var previsioni = CalcolaPrevisioni(lista, p, eventi);
			// Si tengono solo gli ultimi eventi richiesti, con le loro previsioni.
			if (p.UltimiCasi > 0 && eventi.Count > p.UltimiCasi)
			{
				int da = eventi.Count - p.UltimiCasi;
				eventi = eventi.GetRange(da, p.UltimiCasi);
				previsioni = previsioni.GetRange(da, p.UltimiCasi);
			}
			return new RisultatoSpia(p, Math.Max(0, fine - inizio + 1), eventi, classifica, pariMeritoEsclusi, previsioni);
			}

    /// <summary>
    /// La previsione di ogni evento: il mazzo dei numeri più usciti sulle ruote
    /// di gioco nei colpi degli eventi precedenti, fino all'estrazione dell'evento.
    /// </summary>
    private static List<PrevisioneSpia> CalcolaPrevisioni(
      IReadOnlyList<Estrazione> lista, ParametriSpia p, List<EventoSpia> eventi)
    {
      // Running totals indexed by number. Sortite counts every occurrence: a number on two play
      // wheels counts twice, and a draw inside two open events counts for both. Casi counts each
      // event at most once per number.
      var sortite = new int[91];
      var casi = new int[91];
      // Un numero conta nei casi di un evento una volta sola.
      var visto = new bool[eventi.Count][];
      var previsioni = new List<PrevisioneSpia>(eventi.Count);
      var usciti = new List<int>(55);
      // da is the first event whose colpi may still be open; events before it have expired and are
      // never looked at again.
      int da = 0;
      // The sweep starts after the first event's draw, because earlier draws cannot be a colpo of
      // any event.
      int succ = eventi.Count > 0 ? Posizione(eventi[0]) + 1 : 0;

      for (int ev = 0; ev < eventi.Count; ev++)
      {
        EventoSpia evento = eventi[ev];
        int iEv = Posizione(evento);
        // Gli eventi vengono presi in ordine di data: ogni estrazione si guarda
        // una volta sola, attribuendola agli eventi precedenti di cui è un colpo.
        for (; succ <= iEv; succ++)
        {
          // Each draw up to and including the current event's draw is processed once; the event's
          // own draw can still be a colpo of an earlier event. Later draws wait for the next
          // event, so a forecast never sees its own colpi.
          usciti.Clear();
          foreach (Ruota r in p.RuoteGioco)
            foreach (int x in lista[succ].GetNumeri(r)) if (x != 0) usciti.Add(x);
          // Only events before the draw take part.
          for (int m = da; m < ev && Posizione(eventi[m]) < succ; m++)
          {
            // Example: an event at position 100 with 5 colpi takes draws 101 to 105 but not 106.
            // Once an event expires, da moves past it only if it is the first open event.
            if (succ > Posizione(eventi[m]) + eventi[m].ColpiEsaminati)
            {
              if (m == da) da++;
              continue;
            }
            bool[] v = visto[m] ?? (visto[m] = new bool[91]);
            foreach (int x in usciti)
            {
              sortite[x]++;
              if (!v[x]) { v[x] = true; casi[x]++; }
            }
          }
        }
        // A list shorter than NumeriPrevisione leaves the forecast empty.
        int[] numeri = PiuSortiti(sortite, casi, p.NumeriPrevisione);
              var prev = numeri.Length == p.NumeriPrevisione ? numeri : Array.Empty<int>();
              // InCorso is true when the window ended before Colpi draws followed the event.
              var nuova = new PrevisioneSpia(evento, prev, p.RuoteGioco, evento.ColpiEsaminati < p.Colpi);
              if (nuova.Valida) Verifica(lista, nuova);
        previsioni.Add(nuova);
      }
      return previsioni;
    }

    /// <summary>
    /// I numeri più sortiti: a parità, quello con più casi, poi il numero più basso.
    /// Si ferma a meno di k se non ne restano tanti con almeno una sortita.
    /// </summary>
    private static int[] PiuSortiti(int[] sortite, int[] casi, int k)
    {
      // Runs k rounds, and each round scans 1 to 90 for the best number not yet chosen. The
      // comparison is strict, so on full ties the lowest number wins. Example: 12 and 33 both with
      // 7 sortite and casi 4 and 5 gives 33 first.
      var res = new int[k];
      int n = 0;
      for (; n < k; n++)
      {
        int m = 0;
        for (int x = 1; x <= RuotaInfo.NumeroMassimo; x++)
        {
          if (sortite[x] == 0 || Array.IndexOf(res, x, 0, n) >= 0) continue;
          if (m == 0 || sortite[x] > sortite[m] || (sortite[x] == sortite[m] && casi[x] > casi[m])) m = x;
        }
        // No number with a sortita is left, so the result is shortened to the n found.
        if (m == 0) break;
        res[n] = m;
      }
      if (n < k) Array.Resize(ref res, n);
      return res;
    }

    /// <summary>La posizione dell'estrazione dell'evento nella lista dell'archivio.</summary>
    private static int Posizione(EventoSpia ev) => ev.Estrazione.IndiceAssoluto - 1;

    /// <summary>Conta ambate, ambi e terni del mazzo nei colpi esaminati dell'evento,
    /// e registra dove sono usciti la prima volta.</summary>
    private static void Verifica(IReadOnlyList<Estrazione> lista, PrevisioneSpia prev)
    {
      // Colpi are the draws right after the event, up to ColpiEsaminati, which never passes the
      // window's end.
      int iEv = prev.Evento.Estrazione.IndiceAssoluto - 1;
      for (int colpo = 1; colpo <= prev.Evento.ColpiEsaminati; colpo++)
      {
        Estrazione e = lista[iEv + colpo];
        foreach (Ruota r in prev.RuoteGioco)
        {
          int[] estratti = e.GetNumeri(r);
          int quanti = prev.Numeri.Count(n => Array.IndexOf(estratti, n) >= 0);
          if (quanti == 0) continue;
          // Each match is an ambata. k matches on one wheel also give C(k,2) ambi and C(k,3)
          // terni. Example: 3 of 4 numbers give 3 ambate, 3 ambi and 1 terno.
          prev.Ambate += quanti;
          // First hits keep the earliest colpo, and within that colpo the first wheel in
          // RuoteGioco order.
          if (prev.PrimaAmbata == null) prev.PrimaAmbata = new Esito(colpo, e.Data, r);
          if (quanti >= 2)
          {
            prev.Ambi += Combinazioni(quanti, 2);
            if (prev.PrimoAmbo == null) prev.PrimoAmbo = new Esito(colpo, e.Data, r);
          }
          if (quanti >= 3)
          {
            prev.Terni += Combinazioni(quanti, 3);
            if (prev.PrimoTerno == null) prev.PrimoTerno = new Esito(colpo, e.Data, r);
          }
        }
      }
    }

    /// <summary>
    /// Multiplicative binomial; each division is exact because c is C(n-k+i-1, i-1) before the
    /// step. Example: C(4,2) goes 3, then 3·4/2 = 6.
    /// </summary>
    private static int Combinazioni(int n, int k)
    {
      int c = 1;
      for (int i = 1; i <= k; i++) c = c * (n - k + i) / i;
      return c;
    }

    /// <summary>
    /// Va avanti nelle estrazioni dopo quella dell'evento, fermandosi quando ha
    /// contato 'colpi' o alla fine dell'intervallo.
    /// </summary>
    private static void Esamina(IReadOnlyList<Estrazione> lista, int pos, int fine, EventoSpia evento,
      IReadOnlyList<Ruota> ruote, int colpi, StatisticaNumero[] statistiche)
    {
      // CasiPositivi rises once per number per event, however many sortite it had.
      var visti = new HashSet<int>();

      for (int colpo = 1; colpo <= colpi; colpo++)
      {
        int p = pos + colpo;
        if (p > fine) break;                            // termine dell'intervallo dell'archivio richiesto

        // Set on every colpo, so it ends at the last draw reached. Example: Colpi 10 with 4 draws
        // left stops at 4.
        evento.ColpiEsaminati = colpo;
        Estrazione e = lista[p];
        foreach (Ruota r in ruote)
        {
          var numeri = e.GetNumeri(r);
          for (int casella = 0; casella < numeri.Length; casella++)
          {
            int n = numeri[casella];
            if (n == 0) continue;                       // estrazione incompleta

            var st = statistiche[n] ?? (statistiche[n] = new StatisticaNumero(n));
            // The box is stored 1-based, like the spy positions.
            st.Aggiungi(new Sortita(evento, colpo, e, r, casella + 1));
            visti.Add(n);
          }
        }
      }

      foreach (int n in visti) statistiche[n].CasiPositivi++;
    }

    private static int ContaSpie(int[] numeri, IReadOnlyList<int> spie)
		{
			int n = 0;
			foreach (int s in spie)
				if (Array.IndexOf(numeri, s) >= 0) n++;
			return n;
		}

		/// <summary>
		/// Lower bound on the date-sorted list: the first index whose Data is not before the date,
		/// or lista.Count if there is none. Example: draws on 1, 4 and 6 March searched from 5
		/// March give index 2.
		/// </summary>
		private static int PrimaPosizioneDa(IReadOnlyList<Estrazione> lista, DateTime data)
		{
			int a = 0, b = lista.Count;
			while (a < b)
			{
				int m = (a + b) / 2;
				if (lista[m].Data < data) a = m + 1; else b = m;
			}
			return a;
		}

		private static void Valida(ParametriSpia p)
    {
      if (p.RuoteSpia.Count == 0)
        throw new ArgumentException("Selezionare almeno una ruota spia.");
      if (p.RuoteGioco.Count == 0)
        throw new ArgumentException("Selezionare almeno una ruota di gioco.");
      // When NomeFamiglia is set, the MassimoSpie limit does not apply.
      if (p.Spie.Count < 1 || (p.NomeFamiglia == null && p.Spie.Count > MassimoSpie))
        throw new ArgumentException($"Indicare da 1 a {MassimoSpie} numeri spia.");
      if (p.SpieMinime < 0 || p.SpieMinime > p.Spie.Count)
        throw new ArgumentException("Il numero di spie che devono uscire non può superare le spie indicate.");
      if (p.Spie.Any(n => n < 1 || n > RuotaInfo.NumeroMassimo))
        throw new ArgumentException("I numeri spia vanno da 1 a 90.");
      if (p.Spie.Distinct().Count() != p.Spie.Count)
        throw new ArgumentException("I numeri spia devono essere diversi tra loro.");
      if (p.Colpi < 1)
        throw new ArgumentException("Il numero di colpi deve essere almeno 1.");
      if (p.Dal.Date > p.Al.Date)
        throw new ArgumentException("La data iniziale è successiva a quella finale.");
      if (p.NumeriPrevisione < MinimoNumeriPrevisione || p.NumeriPrevisione > MassimoNumeriPrevisione)
        throw new ArgumentException("La previsione deve essere da 1 a 4 numeri.");
      if (p.UltimiCasi < 0)
        throw new ArgumentException("Il numero di ultimi casi non può essere negativo.");
      if (p.Mese < 0 || p.Mese > 12)
        throw new ArgumentException("Mese non valido.");
      // Accepts UltimaDelMese or 0 to MassimaEstrazioneDelMese.
      if (p.EstrazioneDelMese != UltimaDelMese &&
          (p.EstrazioneDelMese < 0 || p.EstrazioneDelMese > MassimaEstrazioneDelMese))
        throw new ArgumentException("Estrazione del mese non valida.");
      // A null list allows every position; an empty one is rejected.
      if (p.PosizioniSpia != null && (p.PosizioniSpia.Count == 0 || p.PosizioniSpia.Any(x => x < 1 || x > RuotaInfo.NumeriPerRuota)))
        throw new ArgumentException("Indicare almeno una posizione consentita per la spia, da 1 a 5.");
      if (p.QuantiNumeri < 1)
        throw new ArgumentException("La classifica deve contenere almeno un numero.");
    }
  }

    /// <summary>
    /// Keeps only numbers from 1 to 90, removes duplicates and sorts them, so 90, 3, 3, 95 becomes
    /// 3, 90. NomeBreve falls back to Nome.
    /// </summary>
    public sealed class FamigliaNumeri
    {
      public FamigliaNumeri(string tipo, string nome, IEnumerable<int> numeri, string nomeBreve = null)
      {
        Tipo = tipo;
        Nome = nome;
        NomeBreve = nomeBreve ?? nome;
        Numeri = numeri.Where(n => n >= 1 && n <= RuotaInfo.NumeroMassimo).Distinct().OrderBy(n => n).ToArray();
      }

      public string Tipo { get; }
      public string Nome { get; }
      public string NomeBreve { get; }
      public IReadOnlyList<int> Numeri { get; }

      public override string ToString() => Nome;
    }
}
