using System;
using System.Globalization;
using System.Windows.Forms;

namespace WindowFuneral
{
    internal static class Program
    {
        private const string Usage = "usage: WindowFuneral [--fake FILE] [--pid N] [--demo] [--log FILE] [--exit-after SECONDS] [--exit-file FILE] [--time-scale X] [--data DIR] [--settings FILE] [--instance NAME] | --preview DIR | --icon FILE | --probe FILE";

        [STAThread]
        private static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message + " — " + Usage);
                return 2;
            }

            // The one-shot switches draw or read once and leave; nothing else starts them.
            if (options.Preview != null) { Preview.Render(options.Preview); return 0; }
            if (options.Icon != null) { Preview.WriteIcon(options.Icon); return 0; }
            if (options.Probe != null) { Preview.Probe(options.Probe); return 0; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings settings = Settings.Load(options.SettingsPath ?? Settings.DefaultPath());
            // Before anything saves the settings: Apply tells a first run by the missing file, and
            // TrayApp's constructor saves Welcomed.
            AutostartDefault.Apply(settings, AutostartDefault.RealApp(options),
                AutostartDefault.InTemp(Application.ExecutablePath, AutostartDefault.TempDirs()),
                Autostart.HasValue, () => Autostart.Set(Application.ExecutablePath, true));
            Application.Run(new TrayApp(settings, options));
            return 0;
        }
    }

    /// <summary>The command line. Parse throws ArgumentException on an unknown switch or a bad value.</summary>
    public sealed class Options
    {
        public string FakeFile;
        public uint OnlyPid;
        public bool Demo;
        public string LogFile;
        /// <summary>Real seconds; 0 runs until told to stop.</summary>
        public double ExitAfter;
        public string ExitFile;
        public double TimeScale = 1;
        public string DataDir;
        public string SettingsPath;
        public string Instance = "main";
        public string Preview, Icon, Probe;

        /// <summary>No test switch was given: this is the user's own start.</summary>
        public bool Plain = true;

        private static readonly string[] Valued = { "--fake", "--pid", "--log", "--exit-after", "--exit-file",
            "--time-scale", "--data", "--settings", "--instance", "--preview", "--icon", "--probe" };

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            CultureInfo inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < (args == null ? 0 : args.Length); i++)
            {
                string a = args[i];
                if (a == "--demo") { o.Demo = true; o.Plain = false; continue; }
                if (Array.IndexOf(Valued, a) < 0) throw new ArgumentException("unknown argument " + a);
                if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + a);
                string v = args[++i];
                switch (a)
                {
                    case "--fake": o.FakeFile = v; break;
                    case "--pid":
                        if (!uint.TryParse(v, NumberStyles.None, inv, out o.OnlyPid)) throw new ArgumentException("bad --pid " + v);
                        break;
                    case "--log": o.LogFile = v; break;
                    case "--exit-after":
                        if (!double.TryParse(v, NumberStyles.Float, inv, out o.ExitAfter) || !(o.ExitAfter >= 0)) throw new ArgumentException("bad --exit-after " + v);
                        break;
                    case "--exit-file": o.ExitFile = v; break;
                    case "--time-scale":
                        // A factor the clock and the summary check divide by, so only a positive one.
                        if (!double.TryParse(v, NumberStyles.Float, inv, out o.TimeScale) || !(o.TimeScale > 0) || double.IsInfinity(o.TimeScale)) throw new ArgumentException("bad --time-scale " + v);
                        break;
                    case "--data": o.DataDir = v; break;
                    case "--settings": o.SettingsPath = v; continue;
                    case "--instance": o.Instance = v; continue;
                    case "--preview": o.Preview = v; continue;
                    case "--icon": o.Icon = v; continue;
                    case "--probe": o.Probe = v; continue;
                }
                // Only the switches above the continues make a test run.
                o.Plain = false;
            }
            return o;
        }
    }
}
