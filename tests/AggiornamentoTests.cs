using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SuperSpia.Data;
using Xunit;

namespace SuperSpia.Tests
{
    /// <summary>
    /// The update downloads from the constant URL of ArchivioService; the machine's http_proxy
    /// setting (README's test command) sends that request to the local server these tests start.
    /// </summary>
    public class AggiornamentoTests
    {
        [Fact]
        public async Task Aggiorna_ZipScaricato_SostituisceLArchivio()
        {
            Dati.Prepara(Dati.SeiEstrazioni);
            var servizio = new ArchivioService();
            servizio.Carica();
            var nuovo = Dati.SeiEstrazioni + "2024/03/15\tBA\t1\t2\t3\t4\t5\nriga rovinata\n";

            var richiesta = Servi(Zip("dati/storico.txt", nuovo));
            int estrazioni = await servizio.AggiornaAsync();

            Assert.StartsWith("GET http://www.archivio-lotto.example/updates/storico.zip", await richiesta);
            Assert.Equal(7, estrazioni);
            Assert.Equal((7, 1), (servizio.Archivio.Count, servizio.RigheIgnorate));
            Assert.Equal(nuovo, File.ReadAllText(servizio.PercorsoFile));
            Assert.Equal(Dati.SeiEstrazioni, File.ReadAllText(Path.Combine(servizio.Cartella, "storico_precedente.txt")));
        }

        [Fact]
        public async Task Aggiorna_DownloadNonValido_TieneLArchivioPrecedente()
        {
            Dati.Prepara(Dati.SeiEstrazioni);
            var servizio = new ArchivioService();
            servizio.Carica();
            var archivio = servizio.Archivio;

            var attese = new[] { Encoding.ASCII.GetBytes("non è uno zip"), Zip("storico.txt", "niente di valido\n"), Zip("leggimi.md", "") };
            foreach (var contenuto in attese)
            {
                var richiesta = Servi(contenuto);
                await Assert.ThrowsAnyAsync<Exception>(() => servizio.AggiornaAsync());
                await richiesta;
                Assert.Same(archivio, servizio.Archivio);
                Assert.Equal(Dati.SeiEstrazioni, File.ReadAllText(servizio.PercorsoFile));
                Assert.False(File.Exists(Path.Combine(servizio.Cartella, "storico_precedente.txt")));
            }
        }

        private static byte[] Zip(string nome, string testo)
        {
            using var memoria = new MemoryStream();
            using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
            using (var scrittore = new StreamWriter(zip.CreateEntry(nome).Open()))
                scrittore.Write(testo);
            return memoria.ToArray();
        }

        /// <summary>Answers one request on the http_proxy port with the body; returns the request line.</summary>
        private static async Task<string> Servi(byte[] corpo)
        {
            var proxy = Environment.GetEnvironmentVariable("http_proxy")
                ?? throw new InvalidOperationException("http_proxy non impostato: vedere il README.");
            var ascolto = new TcpListener(IPAddress.Loopback, new Uri(proxy).Port);
            ascolto.Start();
            try
            {
                using var client = await ascolto.AcceptTcpClientAsync();
                using var flusso = client.GetStream();
                var lettore = new StreamReader(flusso, Encoding.ASCII);
                var primaRiga = await lettore.ReadLineAsync();
                while (!string.IsNullOrEmpty(await lettore.ReadLineAsync())) { }
                var intestazione = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Length: {corpo.Length}\r\nConnection: close\r\n\r\n");
                await flusso.WriteAsync(intestazione, 0, intestazione.Length);
                await flusso.WriteAsync(corpo, 0, corpo.Length);
                return primaRiga;
            }
            finally
            {
                ascolto.Stop();
            }
        }
    }
}
