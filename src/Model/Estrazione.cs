/*
 * Holds one draw day as a fixed 11-by-5 table of numbers, one row per wheel indexed by the Ruota
 * value, where a row of zeros means the wheel has no numbers that day. Rows are filled through
 * SetNumeri and read back as copies through GetNumeri, and the two indices can be written only
 * from within the assembly, which is how ArchivioLotto sets them.
 */
using System;
using System.Collections.Generic;

namespace SuperSpia.Model;

/// <summary>
/// Una giornata del Lotto: 11 ruote di 5 numeri ciascuna.
/// </summary>
public sealed class Estrazione
{
    private readonly int[][] _numeri;

    public Estrazione(DateTime data)
    {
        // The time of day is dropped, so two values for the same day compare equal as dictionary
        // keys in the archive.
        Data = data.Date;
        _numeri = new int[RuotaInfo.NumeroRuote][];
        for (int i = 0; i < _numeri.Length; i++)
            _numeri[i] = new int[RuotaInfo.NumeriPerRuota];
    }

    public DateTime Data { get; }

    /// <summary>
    /// Numero dell'estrazione nell'archivio, in ordine cronologico. Il primo vale 1.
    /// Viene assegnato dall'<see cref="ArchivioLotto"/>.
    /// </summary>
    public int IndiceAssoluto { get; internal set; }

    /// <summary>
    /// Numero dell'estrazione *nel proprio mese*: 1 per la prima, 2 per la
    /// seconda, e così via, ricominciando dal mese successivo.
    /// Viene assegnato dall'<see cref="ArchivioLotto"/>.
    /// </summary>
    public int IndiceMensile { get; internal set; }

    /// <summary>
    /// Returns a clone, so callers cannot alter the stored row.
    /// </summary>
    public int[] GetNumeri(Ruota ruota) => (int[])_numeri[(int)ruota].Clone();

    public void SetNumeri(Ruota ruota, IReadOnlyList<int> numeri)
    {
        if (numeri == null) throw new ArgumentNullException(nameof(numeri));
        if (numeri.Count != RuotaInfo.NumeriPerRuota)
            throw new ArgumentException($"Servono esattamente {RuotaInfo.NumeriPerRuota} numeri.", nameof(numeri));
        // All five numbers are checked before any is written, so a rejected call leaves the row
        // unchanged; 0 passes the check and, when all five are 0, marks the wheel as absent.
        for (int i = 0; i < numeri.Count; i++)
            if (numeri[i] < 0 || numeri[i] > RuotaInfo.NumeroMassimo)
                throw new ArgumentOutOfRangeException(nameof(numeri), $"Numero fuori intervallo: {numeri[i]}.");

        var dest = _numeri[(int)ruota];
        for (int i = 0; i < dest.Length; i++) dest[i] = numeri[i];
    }

    /// <summary>Vero se la ruota, in questo giorno, ha dei numeri registrati.</summary>
    public bool RuotaPresente(Ruota ruota) => Array.Exists(_numeri[(int)ruota], n => n != 0);

    public Estrazione Copia()
    {
        // Deep copy: each row is copied element by element, and the indices come along until the
        // archive renumbers the copy.
        var c = new Estrazione(Data) { IndiceAssoluto = IndiceAssoluto, IndiceMensile = IndiceMensile };
        for (int i = 0; i < _numeri.Length; i++)
            Array.Copy(_numeri[i], c._numeri[i], _numeri[i].Length);
        return c;
    }
}
