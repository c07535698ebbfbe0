/*
 * Tests the archive update over HTTPS. Each test first calls Servi, which opens a one-shot
 * tunnelling proxy, and then calls AggiornaAsync, which downloads a zip through that proxy. A
 * valid zip must replace storico.txt and keep the old text as storico_precedente.txt. Invalid
 * downloads must throw and leave both the file and the loaded archive as they were.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using SuperSpia.Data;
using Xunit;

namespace SuperSpia.Tests
{
    /// <summary>
    /// The update downloads from the constant HTTPS URL of ArchivioService; the machine's
    /// https_proxy setting (README's test command) tunnels that request to the local server these
    /// tests start, which answers with a test certificate for the update host.
    /// </summary>
    public class AggiornamentoTests
    {
        /// <summary>
        /// Reading this field also writes the trust file, and Servi reads it before the TLS
        /// handshake, so the client can accept the certificate.
        /// </summary>
        private static readonly X509Certificate2 Certificato = Fidato();

        [Fact]
        public async Task Aggiorna_ZipScaricato_SostituisceLArchivio()
        {
            // Prepara deletes any storico_precedente.txt from earlier tests, so the final
            // assertion checks only this update.
            Dati.Prepara(Dati.SeiEstrazioni);
            var servizio = new ArchivioService();
            servizio.Carica();
            // Adds one valid draw on 15 March and one unreadable line, so 7 draws and 1 ignored
            // line are expected.
            var nuovo = Dati.SeiEstrazioni + "2024/03/15\tBA\t1\t2\t3\t4\t5\nriga rovinata\n";

            // Servi runs synchronously up to its first await, after the listener has started, so
            // the request from AggiornaAsync finds the port open.
            var richiesta = Servi(Zip("dati/storico.txt", nuovo));
            int estrazioni = await servizio.AggiornaAsync();

            // The proxy sees a CONNECT to the update host, and the GET for the zip arrives inside
            // the tunnel.
            Assert.Equal("CONNECT www.archivio-lotto.example:443 HTTP/1.1 | GET /updates/storico.zip HTTP/1.1", await richiesta);
            Assert.Equal(7, estrazioni);
            Assert.Equal((7, 1), (servizio.Archivio.Count, servizio.RigheIgnorate));
            // The file takes the entry's text exactly, unreadable line included, even though the
            // entry sits in a dati/ folder inside the zip.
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

            // Three downloads that must fail: bytes that are not a zip, a storico.txt with no
            // readable draw, and a zip with no storico.txt.
            var attese = new[] { Encoding.ASCII.GetBytes("non è uno zip"), Zip("storico.txt", "niente di valido\n"), Zip("leggimi.md", "") };
            foreach (var contenuto in attese)
            {
                var richiesta = Servi(contenuto);
                await Assert.ThrowsAnyAsync<Exception>(() => servizio.AggiornaAsync());
                // Awaiting the server task ensures its listener has stopped before the next
                // iteration reopens the same port.
                await richiesta;
                // The same reference proves the in-memory archive object was not replaced.
                Assert.Same(archivio, servizio.Archivio);
                Assert.Equal(Dati.SeiEstrazioni, File.ReadAllText(servizio.PercorsoFile));
                Assert.False(File.Exists(Path.Combine(servizio.Cartella, "storico_precedente.txt")));
            }
        }

        private static byte[] Zip(string nome, string testo)
        {
            // The inner using block must end before ToArray, because ZipArchive writes the zip's
            // central directory only when it is disposed.
            using var memoria = new MemoryStream();
            using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
            using (var scrittore = new StreamWriter(zip.CreateEntry(nome).Open()))
                scrittore.Write(testo);
            return memoria.ToArray();
        }

        /// <summary>
        /// Trusts the test certificate for this user, in Mono's folder of trusted roots (named by
        /// the OpenSSL hash of its subject); the README's test command points it at a fresh folder.
        /// </summary>
        private static X509Certificate2 Fidato()
        {
            using var risorsa = typeof(AggiornamentoTests).Assembly.GetManifestResourceStream("archivio-lotto.pfx");
            var dati = new MemoryStream();
            risorsa.CopyTo(dati);
            // The embedded pfx is opened with an empty password.
            var certificato = new X509Certificate2(dati.ToArray(), "");
            var fidati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(fidati);
            // Writes the certificate in PEM form: base64 with line breaks, between the BEGIN and
            // END markers.
            File.WriteAllText(Path.Combine(fidati, "2fe21538.0"), "-----BEGIN CERTIFICATE-----\n"
                + Convert.ToBase64String(certificato.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            return certificato;
        }

        /// <summary>
        /// Answers one tunnelled request on the https_proxy port with the body; returns the proxy's
        /// request line and the one received inside the TLS tunnel.
        /// </summary>
        private static async Task<string> Servi(byte[] corpo)
        {
            // The listening port comes from the https_proxy URL; if the variable is unset, the
            // test fails at once with a message.
            var proxy = Environment.GetEnvironmentVariable("https_proxy")
                ?? throw new InvalidOperationException("https_proxy non impostato: vedere il README.");
            var ascolto = new TcpListener(IPAddress.Loopback, new Uri(proxy).Port);
            ascolto.Start();
            try
            {
                // Accepts exactly one connection, so each call to Servi serves one request.
                using var client = await ascolto.AcceptTcpClientAsync();
                using var flusso = client.GetStream();
                var lettore = new StreamReader(flusso, Encoding.ASCII);
                var primaRiga = await lettore.ReadLineAsync();
                // Skips the remaining headers, up to the blank line that ends them.
                while (!string.IsNullOrEmpty(await lettore.ReadLineAsync())) { }
                // Once the CONNECT is answered with 200, the rest of the stream is the client's
                // TLS session.
                var tunnel = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                await flusso.WriteAsync(tunnel, 0, tunnel.Length);
                using var tls = new SslStream(flusso);
                await tls.AuthenticateAsServerAsync(Certificato);
                var interno = new StreamReader(tls, Encoding.ASCII);
                var rigaInterna = await interno.ReadLineAsync();
                while (!string.IsNullOrEmpty(await interno.ReadLineAsync())) { }
                // Content-Length and Connection: close tell the client where the body ends.
                var intestazione = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Length: {corpo.Length}\r\nConnection: close\r\n\r\n");
                await tls.WriteAsync(intestazione, 0, intestazione.Length);
                await tls.WriteAsync(corpo, 0, corpo.Length);
                return primaRiga + " | " + rigaInterna;
            }
            finally
            {
                // Stopping in finally frees the port even when the handshake or the read fails.
                ascolto.Stop();
            }
        }
    }
}
