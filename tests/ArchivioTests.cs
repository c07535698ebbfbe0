/*
 * Tests the archive's loading, summary, edits and line parser. Edits made through ArchivioService
 * are checked by reloading the file in a new service instance.
 */
using System;
using System.IO;
using SuperSpia.Data;
using SuperSpia.Model;
using SuperSpia.UI;
using Xunit;

namespace SuperSpia.Tests
{
    public class ArchivioTests
    {
        [Fact]
        public void Carica_MainFormRiassumeLArchivioEContaLeRigheIgnorate() => Dati.SuFinestre(() =>
        {
            // Two lines dated 4 January on different wheels merge into one draw, giving 3 draws in
            // all. The comment and blank lines are not counted; only the unreadable line is.
            Dati.Prepara(
                "# commento\n" +
                "2022/01/04\tBA\t1\t2\t3\t4\t5\n" +
                "2022/01/04\tRN\t6\t7\t8\t9\t10\n" +
                "07/01/2022;CA;11;12;13;14;15\n" +
                "questa riga non si legge\n" +
                "\n" +
                "2022-02-01 FI 21 22 23 24 25\n");
            using (var finestra = new MainForm())
            {
                finestra.Show();
                // The summary separates its parts with CRLF and writes the dates in Italian long
                // form.
                Assert.Equal("3 estrazioni in archivio\r\n\r\ndal 4 gennaio 2022\r\nal 1 febbraio 2022",
                    finestra.Controls.Find("lblRiepilogo", true)[0].Text);
                // A ToolStripStatusLabel is not a Control, so Controls.Find cannot reach it; it is
                // read from its private field instead.
                var stato = Dati.Campo<System.Windows.Forms.ToolStripStatusLabel>(finestra, "lblStato");
                Assert.Equal("1 righe del file non interpretabili e ignorate", stato.Text);
            }
        });

        [Fact]
        public void Consulta_InserisciSostituisciElimina_SalvatiNelFile()
        {
            Dati.Prepara(Dati.SeiEstrazioni);
            var servizio = new ArchivioService();
            servizio.Carica();

            var nuova = new Estrazione(new DateTime(2024, 3, 2));
            nuova.SetNumeri(Ruota.Roma, new[] { 1, 2, 3, 4, 5 });
            servizio.Inserisci(nuova);
            var cambiata = new Estrazione(new DateTime(2024, 4, 1));
            cambiata.SetNumeri(Ruota.Nazionale, new[] { 90, 80, 70, 60, 50 });
            // Replacing the draw of 13 March moves it to 1 April.
            servizio.Sostituisci(new DateTime(2024, 3, 13), cambiata);
            servizio.Elimina(new DateTime(2024, 3, 4));
            // Inserting a date that already exists throws.
            Assert.Throws<InvalidOperationException>(() => servizio.Inserisci(nuova));

            // A fresh service reading the file proves every change was saved.
            var riletto = new ArchivioService();
            riletto.Carica();
            var a = riletto.Archivio;
            // 6 draws, plus one inserted, minus one deleted, is still 6.
            Assert.Equal(6, a.Count);
            Assert.Null(a.PerData(new DateTime(2024, 3, 4)));
            Assert.Null(a.PerData(new DateTime(2024, 3, 13)));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, a.PerData(new DateTime(2024, 3, 2)).GetNumeri(Ruota.Roma));
            var aprile = a.PerData(new DateTime(2024, 4, 1));
            Assert.Equal(new[] { 90, 80, 70, 60, 50 }, aprile.GetNumeri(Ruota.Nazionale));
            // March keeps 1, 2, 6, 8 and 11, so the April draw is 6th overall and 1st in its
            // month.
            Assert.Equal((6, 1), (aprile.IndiceAssoluto, aprile.IndiceMensile));
            // The 5th March draw, on 11 March, is also the 5th overall.
            Assert.Equal(5, a.PerIndiceMensile(2024, 3, 5).IndiceAssoluto);
            Assert.Null(a.PerIndiceMensile(2024, 3, 6));
        }

        [Fact]
        public void Parser_DateENumeri()
        {
            // Covers year-first and day-first dates, with slashes, dashes, dots or no separator
            // and single-digit parts. Wheel codes can be upper, lower or long case, separated by
            // tab, space or comma, and a trailing extra field is accepted.
            var testo =
                "2024/03/01\tBA\t1\t2\t3\t4\t5\n" +
                "2024-03-02 ca 1 2 3 4 5\n" +
                "2024.03.03,FI,1,2,3,4,5\n" +
                "20240304 GE 1 2 3 4 5\n" +
                "05/03/2024 MI 1 2 3 4 5\n" +
                "6-3-2024 NAZ 1 2 3 4 5 altro\n" +
                "7.3.2024 roma 1 2 3 4 5\n" +
                "2024/3/8 RO 0 0 0 0 0\n";
            var a = ArchivioParser.Leggi(new StringReader(testo), out int ignorate);
            Assert.Equal(0, ignorate);
            Assert.Equal(8, a.Count);
            for (int giorno = 1; giorno <= 8; giorno++)
                Assert.Equal(giorno, a.PerIndiceAssoluto(giorno).Data.Day);
            Assert.True(a.PerData(new DateTime(2024, 3, 6)).RuotaPresente(Ruota.Nazionale));
            Assert.True(a.PerData(new DateTime(2024, 3, 7)).RuotaPresente(Ruota.Roma));
            // All-zero numbers leave the wheel absent but still count the line as a draw.
            Assert.False(a.PerData(new DateTime(2024, 3, 8)).RuotaPresente(Ruota.Roma));

            // Each line is rejected: 91, a negative number, four numbers, an unknown wheel, month
            // 13, a two-digit year, a time, and a word for a number.
            var errate =
                "2024/03/01 BA 1 2 3 4 91\n" +
                "2024/03/01 BA 1 2 3 4 -1\n" +
                "2024/03/01 BA 1 2 3 4\n" +
                "2024/03/01 XX 1 2 3 4 5\n" +
                "2024/13/01 BA 1 2 3 4 5\n" +
                "01/03/24 BA 1 2 3 4 5\n" +
                "2024/03/01T10:00 BA 1 2 3 4 5\n" +
                "2024/03/01 BA 1 2 tre 4 5\n";
            Assert.Equal(0, ArchivioParser.Leggi(new StringReader(errate), out ignorate).Count);
            Assert.Equal(8, ignorate);
        }
    }
}
