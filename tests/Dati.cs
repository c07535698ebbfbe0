/*
 * Shared test data and helpers. The tests run with LocalApplicationData pointed at a fresh folder
 * (XDG_DATA_HOME in the README's test command), so the archive and settings they write are their
 * own; they run one at a time because they share that folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperSpia.Tests
{
    internal static class Dati
    {
        private static readonly BlockingCollection<Action> Coda = new BlockingCollection<Action>();

        static Dati()
        {
            var filo = new Thread(() => { foreach (var azione in Coda.GetConsumingEnumerable()) azione(); }) { IsBackground = true };
            filo.SetApartmentState(ApartmentState.STA);
            filo.Start();
        }

        /// <summary>
        /// Runs a test that opens windows on one shared STA thread: Mono's WinForms posts async
        /// continuations to the thread that first used it, so every window must live there.
        /// </summary>
        public static void SuFinestre(Action corpo)
        {
            Exception errore = null;
            using var fatto = new ManualResetEventSlim();
            Coda.Add(() => { try { corpo(); } catch (Exception ex) { errore = ex; } finally { fatto.Set(); } });
            fatto.Wait();
            if (errore != null) ExceptionDispatchInfo.Capture(errore).Throw();
        }

        /// <summary>
        /// Six draws on Bari only. Worked by hand with 2 colpi and 1-number forecasts: 5 comes out
        /// in draws 1 and 4, 10 in draws 1, 2, 3 and 5, and no other number comes out twice.
        /// </summary>
        public const string SeiEstrazioni =
            "2024/03/01\tBA\t5\t10\t20\t30\t40\n" +
            "2024/03/04\tBA\t10\t11\t12\t13\t14\n" +
            "2024/03/06\tBA\t10\t21\t22\t23\t24\n" +
            "2024/03/08\tBA\t5\t31\t32\t33\t34\n" +
            "2024/03/11\tBA\t10\t41\t42\t43\t44\n" +
            "2024/03/13\tBA\t45\t46\t47\t48\t49\n";

        public static string Cartella => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuperSpia");

        /// <summary>Writes storico.txt and drops the settings and backups of earlier tests.</summary>
        public static void Prepara(string storico)
        {
            Directory.CreateDirectory(Cartella);
            foreach (var nome in new[] { "impostazioni.ini", "storico_precedente.txt", "storico.txt.bak" })
                File.Delete(Path.Combine(Cartella, nome));
            File.WriteAllText(Path.Combine(Cartella, "storico.txt"), storico);
        }

        public static T Campo<T>(object oggetto, string nome) =>
            (T)oggetto.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oggetto);

        public static object Chiama(object oggetto, string nome, params object[] argomenti) =>
            oggetto.GetType().GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oggetto, argomenti);

        /// <summary>Runs a window's async method, pumping its messages until the task ends.</summary>
        public static void Attendi(Func<Task> avvia)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var compito = avvia();
            var limite = DateTime.Now.AddMinutes(2);
            while (!compito.IsCompleted && DateTime.Now < limite)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            compito.GetAwaiter().GetResult();
        }
    }
}
