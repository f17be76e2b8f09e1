using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace NetSwitch
{
    /// <summary>
    /// Avvio: legge le opzioni, prepara tema e Controller e resta nell'area di notifica.
    /// I membri statici non toccano tipi WPF: ConfigStore e NetInfo li leggono anche senza UI.
    /// </summary>
    public static class Program
    {
        public static bool Fake;        // --fake: schede e configurazioni dimostrative
        public static bool DebugOn;     // --debug: registro in NetSwitch-debug.log
        public static bool NoAutoHide;  // --noautohide: il pannello non si nasconde

        public static void Debug(string text)
        {
            if (!DebugOn) return;
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "NetSwitch-debug.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
            }
            catch { }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string demo = null, snap = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--fake") Fake = true;
                else if (args[i] == "--debug") DebugOn = true;
                else if (args[i] == "--noautohide") NoAutoHide = true;
                else if (args[i] == "--demo" && i + 1 < args.Length) demo = args[++i];
                else if (args[i] == "--snap" && i + 1 < args.Length) snap = args[++i];
            }

            // Nessuna finestra principale: si esce solo da Controller.ExitApp.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Le chiavi di colore e stile devono esistere prima che si costruisca la UI.
            Theme.Apply(app);
            var ctl = new Controller();

            if (demo != null || snap != null)
                app.Dispatcher.BeginInvoke((Action)(() => { ctl.ShowFlyout(); ctl.Demo(demo); }),
                    DispatcherPriority.ApplicationIdle);
            if (snap != null)
            {
                // Lascia finire le animazioni di apertura prima della cattura.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                timer.Tick += (s, e) => { timer.Stop(); ctl.Snap(snap); ctl.ExitApp(); };
                timer.Start();
            }
            app.Run();
        }
    }
}
