/*
 * Checks the spy analysis against the six hand-worked Bari draws. AnalisiSpia.Calcola finds the
 * draws where the chosen spies come out, then studies the colpi that follow them. SimulazioneGioco
 * prices one forecast, and FamiglieNumeri and CandidatiSpia enumerate the number families and spy
 * codes. The archive is parsed once and shared by every test.
 */
using System;
using System.IO;
using System.Linq;
using SuperSpia.Analisi;
using SuperSpia.Data;
using SuperSpia.Model;
using Xunit;

namespace SuperSpia.Tests
{
    public class AnalisiTests
    {
        /// <summary>
        /// The ignored-line count is discarded; this data has no unreadable lines.
        /// </summary>
        private static readonly ArchivioLotto Archivio = ArchivioParser.Leggi(new StringReader(Dati.SeiEstrazioni), out _);

        /// <summary>
        /// Fixes a March window, Bari as both spy and play wheel, 2 colpi and 1-number forecasts;
        /// only the spies vary.
        /// </summary>
        private static ParametriSpia Parametri(params int[] spie) => new ParametriSpia
        {
            Dal = new DateTime(2024, 3, 1),
            Al = new DateTime(2024, 3, 31),
            RuoteSpia = new[] { Ruota.Bari },
            RuoteGioco = new[] { Ruota.Bari },
            Spie = spie,
            Colpi = 2,
            NumeriPrevisione = 1,
        };

        [Fact]
        public void Spia5_PrevisioneVerificaEGioco()
        {
            var r = AnalisiSpia.Calcola(Archivio, Parametri(5));

            // Events on 1 and 8 March; 10 comes out in three of their four colpi.
            Assert.Equal(6, r.EstrazioniNellIntervallo);
            Assert.Equal(new[] { 1, 8 }, r.Eventi.Select(e => e.Estrazione.Data.Day));
            Assert.Equal("BA: 05", r.Eventi[0].SpieUsciteTesto);
            // Both events are complete: 1 March is followed by 4 and 6 March, and 8 March by 11
            // and 13 March.
            Assert.Equal(2, r.EventiCompleti);
            // 10 comes out on 4 and 6 March after the first event and on 11 March after the
            // second: 3 outings, in 2 positive events.
            Assert.Equal((10, 3, 2), (r.Classifica[0].Numero, r.Classifica[0].Sortite.Count, r.Classifica[0].CasiPositivi));

            // The first event has no history; the second plays 10, learnt from 4 and 6 March,
            // and finds it at the first colpo on 11 March.
            Assert.False(r.Previsioni[0].Valida);
            var p = r.Previsioni[1];
            Assert.Equal("10", p.NumeriTesto);
            Assert.False(p.InCorso);
            // One ambata and no ambo, because a 1-number forecast cannot make an ambo.
            Assert.Equal((1, 0), (p.Ambate, p.Ambi));
            Assert.Equal(new Esito(1, new DateTime(2024, 3, 11), Ruota.Bari), p.PrimaAmbata);

            // 1 € of ambata: 11.23 € less 8% is 10.33 €, won at the first colpo. Ambo and terno
            // need more than one number and are not staked.
            var gioco = SimulazioneGioco.Simula(Archivio.Estrazioni, p, new Puntate { Ambata = 1m, Ambo = 0.8m, Terno = 0.2m });
            // 11.23 × 0.92 = 10.3316, expected as 10.33; the cost is a single 1 € stake because
            // the win came at the first colpo.
            Assert.Equal((1m, 10.33m, 1), (gioco.Spesa, gioco.Vincita, gioco.ColpiGiocati));
            // A forecast without history gives no simulation at all, rather than a zero result.
            Assert.Null(SimulazioneGioco.Simula(Archivio.Estrazioni, r.Previsioni[0], new Puntate { Ambata = 1m }));
        }

        [Fact]
        public void Calcola_FiltriEVerificaInCorso()
        {
            // 10 is the spy in four draws; the last, on 11 March, has only one colpo left.
            var tutte = AnalisiSpia.Calcola(Archivio, Parametri(10));
            // 10 comes out on 1, 4, 6 and 11 March, and only 13 March follows the last of these.
            Assert.Equal(4, tutte.Eventi.Count);
            // The current event is the very same object as the last event.
            Assert.Same(tutte.Eventi[3], tutte.EventoInCorso);
            Assert.True(tutte.Previsioni[3].InCorso);

            // Only in first position: 1 March has 10 second.
            var prima = AnalisiSpia.Calcola(Archivio, new ParametriSpia
            {
                Dal = new DateTime(2024, 3, 1), Al = new DateTime(2024, 3, 31), RuoteSpia = new[] { Ruota.Bari },
                RuoteGioco = new[] { Ruota.Bari }, Spie = new[] { 10 }, Colpi = 2, PosizioniSpia = new[] { 1 },
            });
            // PosizioniSpia = {1} drops 1 March, where 10 is drawn second.
            Assert.Equal(new[] { 4, 6, 11 }, prima.Eventi.Select(e => e.Estrazione.Data.Day));

            // The window ends on 6 March, so the event of that day has no colpi.
            var corta = AnalisiSpia.Calcola(Archivio, new ParametriSpia
            {
                Dal = new DateTime(2024, 3, 1), Al = new DateTime(2024, 3, 6), RuoteSpia = new[] { Ruota.Bari },
                RuoteGioco = new[] { Ruota.Bari }, Spie = new[] { 10 }, Colpi = 2, UltimiCasi = 2,
            });
            // Events on 1, 4 and 6 March fall in the window; UltimiCasi = 2 keeps the last two.
            // Only 6 March follows 4 March inside the window, so that event examines 1 colpo.
            Assert.Equal(new[] { 4, 6 }, corta.Eventi.Select(e => e.Estrazione.Data.Day));
            Assert.Equal(new[] { 1, 0 }, corta.Eventi.Select(e => e.ColpiEsaminati));

            // Two of 5 and 10 on the same draw happen only on 1 March.
            var insieme = AnalisiSpia.Calcola(Archivio, new ParametriSpia
            {
                Dal = new DateTime(2024, 3, 1), Al = new DateTime(2024, 3, 31), RuoteSpia = new[] { Ruota.Bari },
                RuoteGioco = new[] { Ruota.Bari }, Spie = new[] { 5, 10 }, SpieMinime = 2, Colpi = 2,
            });
            // SpieMinime = 2 requires both spies on the same draw.
            Assert.Equal("BA: 05-10", insieme.Eventi.Single().SpieUsciteTesto);

            // The last draw of March 2024 is the 13th.
            var ultima = AnalisiSpia.Calcola(Archivio, new ParametriSpia
            {
                Dal = new DateTime(2024, 3, 1), Al = new DateTime(2024, 3, 31), RuoteSpia = new[] { Ruota.Bari },
                RuoteGioco = new[] { Ruota.Bari }, Spie = new[] { 45, 10 }, SpieMinime = 1, Colpi = 2,
                EstrazioneDelMese = AnalisiSpia.EstrazioneDelMeseDaVoce(20),
            });
            // 10 also comes out on 1, 4, 6 and 11 March, yet none of those days qualify, so the
            // month filter alone picks the 13 March draw where 45 comes out.
            Assert.Equal(13, ultima.Eventi.Single().Estrazione.Data.Day);

            // Six spies are rejected.
            Assert.Throws<ArgumentException>(() => AnalisiSpia.Calcola(Archivio, Parametri(1, 2, 3, 4, 5, 6)));
            // A repeated spy is rejected.
            Assert.Throws<ArgumentException>(() => AnalisiSpia.Calcola(Archivio, Parametri(5, 5)));
            // A number outside 1 to 90 is rejected.
            Assert.Throws<ArgumentException>(() => AnalisiSpia.Calcola(Archivio, Parametri(91)));
        }

        [Fact]
        public void Famiglie_CodiciENumeri()
        {
            var famiglie = FamiglieNumeri.Tutte;
            Assert.Equal(48, famiglie.Count);
            var cabalistiche = famiglie.Where(f => f.Tipo == "Decina cabalistica").SelectMany(f => f.Numeri).OrderBy(n => n);
            // After sorting, equality with 1 to 90 shows the cabalistic decine cover every number
            // exactly once.
            Assert.Equal(Enumerable.Range(1, 90), cabalistiche);
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90 }, famiglie.Single(f => f.NomeBreve == "Cadenza 0").Numeri);
            Assert.Contains(28, famiglie.Single(f => f.NomeBreve == "Figura 1").Numeri);
            Assert.Equal(new[] { 76, 77, 78, 79, 80, 81, 82, 83, 84, 85, 86, 87, 88, 89, 90 }, famiglie.Single(f => f.NomeBreve == "Quindicina 76-90").Numeri);

            Assert.Equal(90, CandidatiSpia.Codici(false).Count);
            // 138 − 90 = 48, one extra code for each family.
            Assert.Equal(138, CandidatiSpia.Codici(true).Count);
            Assert.Equal(new[] { 11, 22, 33, 44, 55, 66, 77, 88 }, CandidatiSpia.Spie(101));
            Assert.Equal("Alti 46-90", CandidatiSpia.Nome(148));
            Assert.Equal(new[] { 7 }, CandidatiSpia.Spie(7));
            // A single-number code is its own spy, and its name is the number with two digits.
            Assert.Equal("07", CandidatiSpia.Nome(7));
            Assert.Null(CandidatiSpia.Famiglia(149));
        }
    }
}
