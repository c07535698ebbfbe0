/*
 * Keeps the draws in a list sorted by date and a dictionary keyed by date, both holding the same
 * Estrazione objects, and after every build or change rewrites each draw's absolute and monthly
 * index through Ricalcola. Lookups by date go to the dictionary, lookups by absolute index read
 * the list directly, and lookups by month or by date position use a binary search over the sorted
 * list. Inserisci, Sostituisci and Elimina keep dates unique; Sostituisci is a removal followed by
 * Inserisci, so it goes through the same duplicate check and renumbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SuperSpia.Model;

/// <summary>
/// Archivio delle estrazioni, ordinato per data e indicizzato per data.
///
/// Gli indici si calcolano dalla posizione nella lista: quello *assoluto*
/// posiziona l'estrazione nella successione globale, quello *mensile* la pone
/// nel proprio mese.
///
/// Resta aperto alla modifica: si può <see cref="Inserisci"/> una nuova
/// estrazione (tenendo ordinata la lista e rinumerando gli indici),
/// <see cref="Sostituisci"/> quella di una data, <see cref="Elimina"/>.
/// </summary>
public sealed class ArchivioLotto
{
    /// <summary>
    /// Invariant: sorted by Data ascending, one entry per date, and the same objects as the values
    /// of _perData; the binary search and the index numbering both depend on this order.
    /// </summary>
    private readonly List<Estrazione> _lista = new();
    private readonly Dictionary<DateTime, Estrazione> _perData = new();

    public int Count => _lista.Count;

    public IReadOnlyList<Estrazione> Estrazioni => _lista;

    public static ArchivioLotto Da(IEnumerable<Estrazione> estrazioni)
    {
        var a = new ArchivioLotto();
        // Sorting first means the list is built already in order; a repeated date throws and no
        // archive is returned. The objects passed in are stored as they are, not copied, and
        // Ricalcola overwrites their indices.
        foreach (var e in estrazioni.OrderBy(x => x.Data))
        {
            if (a._perData.ContainsKey(e.Data))
                throw new ArgumentException($"Data duplicata: {e.Data:dd/MM/yyyy}.", nameof(estrazioni));
            a._perData.Add(e.Data, e);
            a._lista.Add(e);
        }
        a.Ricalcola();
        return a;
    }

    /// <summary>Estrazione del giorno indicato, o <c>null</c> se non c'è.</summary>
    public Estrazione? PerData(DateTime data)
        => _perData.TryGetValue (data.Date, out var e) ? e : null;

    /// <summary>Apertura n-esima di <paramref name="anno"/>-<paramref name="mese"/>.</summary>
    public Estrazione? PerIndiceMensile(int anno, int mese, int indice)
    {
        // An out-of-range year or month, or a non-positive index, gives null instead of letting
        // the DateTime constructor throw.
        if (anno < 1 || anno > 9999 || mese < 1 || mese > 12 || indice < 1) return null;
        var cercata = new DateTime(anno, mese, 1);
        // Gli indici mensili sono contigui: si parte dalla prima estrazione del mese.
        int posizione = PrimaPosizioneDa(cercata) + indice - 1;
        // The slot found may belong to a later month when this month has fewer draws: with two
        // draws of a month at positions 0 and 1 and the next month's first at 2, index 3 lands on
        // position 2, and the month check below returns null.
        if (posizione >= _lista.Count) return null;
        var x = _lista[posizione];
        return x.Data.Year == anno && x.Data.Month == mese ? x : null;
    }

    /// <summary>Estrazione n-esima nella successione globale.</summary>
    public Estrazione? PerIndiceAssoluto(int indice)
        => indice < 1 || indice > _lista.Count ? null : _lista[indice - 1];

    /// <summary>
    /// Posizione nella lista della prima estrazione del giorno <paramref name="data"/>,
    /// oppure di quella che succederà se non c'è.
    /// </summary>
    public int PosizioneDa(DateTime data)
    {
        // An empty archive gives 0 even though no position exists.
        if (_lista.Count == 0) return 0;
        int i = PrimaPosizioneDa(data.Date);
        // A date after the last draw gives Count, one past the end, so it is clamped to the last
        // position: with three draws and a later date the result is 2, not 3.
        return i >= _lista.Count ? _lista.Count - 1 : i;
    }

    // ---------------------------------------------------------------
    // Modifica
    // ---------------------------------------------------------------

    /// <summary>Inserisce un'estrazione tenendo ordinata la lista e aggiornando gli indici.</summary>
    public void Inserisci(Estrazione estrazione)
    {
        if (estrazione == null) throw new ArgumentNullException(nameof(estrazione));
        if (_perData.ContainsKey(estrazione.Data))
            throw new InvalidOperationException(
                $"Esiste già un'estrazione per il {estrazione.Data:dd/MM/yyyy}.");

        // The archive stores its own copy, so later changes to the caller's object do not reach
        // the list, and the indices Ricalcola assigns are set on the copy only.
        var copia = estrazione.Copia();
        int pos = PrimaPosizioneDa(copia.Data);      // la lista resta ordinata per data
        _lista.Insert(pos, copia);
        _perData[copia.Data] = copia;
        Ricalcola();
    }

    /// <summary>
    /// Sostituisce l'estrazione del giorno <paramref name="dataOriginale"/> con
    /// <paramref name="nuova"/>. La data può cambiare: gli indici si rifanno.
    /// </summary>
    public void Sostituisci(DateTime dataOriginale, Estrazione nuova)
    {
        if (nuova == null) throw new ArgumentNullException(nameof(nuova));
        var vecchia = PerData(dataOriginale)
            ?? throw new KeyNotFoundException($"Nessuna estrazione per il {dataOriginale:dd/MM/yyyy}.");

        // The duplicate check is skipped when the date stays the same, since that entry is the one
        // being replaced.
        if (nuova.Data != vecchia.Data && _perData.ContainsKey(nuova.Data))
            throw new InvalidOperationException(
                $"Esiste già un'estrazione per il {nuova.Data:dd/MM/yyyy}.");

        // Once the old draw is removed, Inserisci finds no clash on its date and performs the
        // copy, the ordered insert and the renumbering.
        _lista  .Remove(vecchia);
        _perData.Remove(vecchia.Data);
        Inserisci(nuova);
    }

    /// <summary>Elimina l'estrazione del giorno indicato e aggiorna gli indici.</summary>
    public void Elimina(DateTime data)
    {
        var e = PerData(data)
            ?? throw new KeyNotFoundException($"Nessuna estrazione per il {data:dd/MM/yyyy}.");

        _lista  .Remove(e);
        _perData.Remove(e.Data);
        // Renumbering moves every later absolute index down by one and closes the gap in that
        // month's monthly indices.
        Ricalcola();
    }

    /// <summary>
    /// Posizione nella lista della prima estrazione con <see cref="Estrazione.Data"/>
    /// maggiore o uguale a <paramref name="data"/> (ricerca binaria).
    /// </summary>
    private int PrimaPosizioneDa(DateTime data)
    {
        // Lower-bound search: the range [basso, alto) shrinks until basso is the first position
        // whose date is not earlier than data. With draws on the 1st, 5th and 9th of a month, the
        // 5th gives 1, the 6th gives 2, and any later date gives Count.
        int basso = 0, alto = _lista.Count;
        while (basso < alto)
        {
            int mezzo = (basso + alto) / 2;
            if (_lista[mezzo].Data < data) basso = mezzo + 1;
            else                            alto  = mezzo;
        }
        return basso;
    }

    /// <summary>
    /// Walks the list in order, counting globally and restarting the monthly count when the year or
    /// month changes: draws on the 4th and 6th of one month and the 1st of the next get absolute 1,
    /// 2, 3 and monthly 1, 2, 1. The -1 starting values make the first draw open a new month.
    /// </summary>
    private void Ricalcola()
    {
        int assoluto = 0;
        int meseAttuale = -1, annoAttuale = -1;
        int nelMese = 0;

        foreach (var e in _lista)
        {
            assoluto++;
            if (e.Data.Year != annoAttuale || e.Data.Month != meseAttuale)
            {
                annoAttuale = e.Data.Year;
                meseAttuale = e.Data.Month;
                nelMese = 0;
            }
            nelMese++;
            e.IndiceAssoluto = assoluto;
            e.IndiceMensile  = nelMese;
        }
    }
}
