/*
 * Owns the current ArchivioLotto together with its file in a per-user folder, and routes each edit
 * through one path: apply in memory, save, then raise ArchivioCambiato. Carica reads the file or
 * starts empty, and Applica reloads from disk when saving fails, so memory falls back to the last
 * saved state. AggiornaAsync downloads a zip, then extracts and parses its text file in a
 * temporary folder; it installs the file only when it holds at least one draw, and only then swaps
 * the in-memory archive.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SuperSpia.Model;

namespace SuperSpia.Data;

/// <summary>
/// L'archivio vive in %LocalAppData%\SuperSpia\storico.txt e si può aggiornare
/// scaricandolo da <see cref="UrlAggiornamento"/>.
/// </summary>
public sealed class ArchivioService
{
    public const string UrlAggiornamento = "https://www.archivio-lotto.example/updates/storico.zip";
    public const string NomeFile         = "storico.txt";

    /// <summary>
    /// One client shared by all instances for the life of the process, with a two-minute timeout
    /// and its own user agent.
    /// </summary>
    private static readonly HttpClient Http = CreaHttpClient();

    /// <summary>
    /// Replaced as a whole by Carica and AggiornaAsync, while the editing methods change the
    /// current object in place.
    /// </summary>
    public ArchivioLotto Archivio { get; private set; } = new();

    /// <summary>
    /// Raised after every load, successful edit or update, including the reload done when a save
    /// fails.
    /// </summary>
    public event EventHandler? ArchivioCambiato;

    private const string NomeCartella = "SuperSpia";

    public ArchivioService()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Cartella = Path.Combine(appData, NomeCartella);
        // The folder is created before the copy so files from the LottoApp folder have somewhere
        // to go; CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory (Cartella);
        RecuperaVecchiaCartella(Path.Combine(appData, "LottoApp"));
    }

    /// <summary>
    /// Copia nella cartella nuova i file della vecchia cartella "LottoApp" che
    /// qui ancora mancano.
    ///
    /// I file si copiano e non si cancellano: se per qualche motivo l'operazione
    /// non va a buon fine, i dati sono ancora dove li lasciavano prima.
    /// </summary>
    private void RecuperaVecchiaCartella(string vecchia)
    {
        try
        {
            if (!Directory.Exists (vecchia)) return;

            foreach (string origine in Directory.GetFiles (vecchia))
            {
                string destinazione = Path.Combine (Cartella, Path.GetFileName (origine));
                // Files already present here are left alone, so the data in this folder takes
                // precedence over the copies.
                if (!File.Exists (destinazione))
                    File.Copy (origine, destinazione);
            }
        }
        catch
        {
            // Non è indispensabile: al peggio si riparte da una cartella vuota,
            // come se fosse la prima volta.
        }
    }

    public string Cartella    { get; }
    public string PercorsoFile => Path.Combine(Cartella, NomeFile);
    public int    RigheIgnorate { get; private set; }

    // -------------------------------------------------------------------
    // Caricamento e salvataggio
    // -------------------------------------------------------------------

    /// <summary>
    /// Carica l'archivio dalla cartella dell'applicazione. Se non c'è, l'archivio
    /// resta vuoto. Restituisce <c>false</c> se il file non esisteva
    /// ancora.
    /// </summary>
    public bool Carica()
    {
        // A read error from the parser propagates and leaves Archivio and RigheIgnorate as they
        // were.
        bool esiste = File.Exists(PercorsoFile);
        if (esiste)
        {
            Archivio        = ArchivioParser.Carica(PercorsoFile, out int ignorate);
            RigheIgnorate   = ignorate;
        }
        else
        {
            Archivio      = new ArchivioLotto();
            RigheIgnorate = 0;
        }
        // Raised in both branches, so listeners refresh even when the file is missing.
        ArchivioCambiato?.Invoke(this, EventArgs.Empty);
        return esiste;
    }

    public void Salva()
        => ArchivioParser.Salva(Archivio, PercorsoFile);

    // -------------------------------------------------------------------
    // Modifica dell'archivio
    // -------------------------------------------------------------------

    public void Inserisci(Estrazione estrazione)
        => Applica(a => a.Inserisci(estrazione));

    public void Sostituisci(DateTime dataOriginale, Estrazione nuova)
        => Applica(a => a.Sostituisci(dataOriginale, nuova));

    public void Elimina(DateTime data)
        => Applica(a => a.Elimina(data));

    // Modifica in memoria, salvataggio e notifica, con rollback se il salvataggio fallisce.
    private void Applica(Action<ArchivioLotto> operazione)
    {
        // The operation runs on the live archive, so its exceptions (duplicate or missing date)
        // propagate before any save or notification.
        operazione(Archivio);
        try
        {
            Salva();
        }
        catch
        {
            // Reloading discards the in-memory edit and also raises ArchivioCambiato before the
            // save error is rethrown.
            Carica();   // riporta lo stato a quello del disco
            throw;
        }
        ArchivioCambiato?.Invoke(this, EventArgs.Empty);
    }

    // -------------------------------------------------------------------
    // Aggiornamento online
    // -------------------------------------------------------------------

    /// <summary>
    /// Scarica lo zip, ne estrae il txt e lo installa nella cartella dell'app.
    /// Lo scaricamento e l'estrazione avvengono in una cartella temporanea e il
    /// file installato sostituisce il precedente solo se contiene estrazioni valide.
    /// </summary>
    public async Task<int> AggiornaAsync(CancellationToken ct = default)
    {
        // Each call gets a fresh folder under the system temp path, which keeps concurrent or
        // leftover downloads apart.
        var lavoro = Path.Combine(Path.GetTempPath(), "SuperSpia_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(lavoro);
        // Staged next to the archive, so the final swap happens between files of the same folder.
        string nuovoInCartella = PercorsoFile + ".new";

        try
        {
            // 1) scaricamento dello zip
            var zipPath = Path.Combine(lavoro, "storico.zip");
            // ResponseHeadersRead lets the body stream to disk in 81920-byte chunks instead of
            // being buffered in memory first; a non-success status throws before the zip file is
            // created.
            using (var risposta = await Http.GetAsync(UrlAggiornamento, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                risposta.EnsureSuccessStatusCode();
                using var origine = await risposta.Content.ReadAsStreamAsync();
                using var zipOut  = File.Create(zipPath);
                await origine.CopyToAsync(zipOut, 81920, ct);
            }

            // 2) estrazione del txt (cercando per nome, altrimenti il primo .txt)
            var estratto = Path.Combine(lavoro, "estratto.txt");
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // An entry named storico.txt in any subfolder is preferred, matched
                // case-insensitively; otherwise the first .txt entry in zip order is used.
                var entry = zip.Entries.FirstOrDefault(e =>
                                string.Equals(Path.GetFileName(e.FullName), NomeFile, StringComparison.OrdinalIgnoreCase))
                         ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                         ?? throw new InvalidDataException("Il file scaricato non contiene storico.txt.");
                entry.ExtractToFile(estratto, overwrite: true);
            }

            // 3) Parsing del txt
            var nuovo = ArchivioParser.Carica(estratto, out int ignorate);
            // Unreadable lines do not stop the update; only an archive with no draws at all is
            // rejected, before the app folder is touched.
            if (nuovo.Count == 0)
                throw new InvalidDataException("Il file scaricato non contiene estrazioni valide.");

            // 4) controllo completato: copia del file in cartella e sostituzione
            Directory.CreateDirectory(Cartella);
            File.Copy(estratto, nuovoInCartella, overwrite: true);

            // The replaced archive is kept as storico_precedente.txt, separate from the .bak left
            // by Salva.
            if (File.Exists(PercorsoFile))
                File.Replace(nuovoInCartella, PercorsoFile, Path.Combine(Cartella, "storico_precedente.txt"),
                             ignoreMetadataErrors: true);
            else
                File.Move(nuovoInCartella, PercorsoFile);

            // Memory is switched only after the file is in place, so a failure in the copy or swap
            // leaves the old archive loaded.
            Archivio      = nuovo;
            RigheIgnorate = ignorate;
            ArchivioCambiato?.Invoke(this, EventArgs.Empty);

            return nuovo.Count;
        }
        finally
        {
            // After a successful swap the .new file no longer exists and this does nothing; it
            // matters only when copying or swapping failed midway.
            TryDelete(nuovoInCartella);
            try { Directory.Delete(lavoro, recursive: true); } catch { /* ok lasciarla */ }
        }
    }

    private static void TryDelete(string percorso)
    {
        try { if (File.Exists(percorso)) File.Delete(percorso); } catch { }
    }

    private static HttpClient CreaHttpClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("SuperSpia/1.0");
        return c;
    }
}
