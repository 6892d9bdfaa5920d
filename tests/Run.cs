/*
 * Runs the program under Mono as a separate process, inside a temp folder owned by one Run, so
 * tests can set a fake window list, start or finish a run, read its log and stop it. Args passes
 * the folder's log, data, settings, exit and fake-window paths as switches. Start and Finish
 * launch the process with them, Lines, Count and Until poll the log while it runs, Stop ends it
 * through the exit file, and Dispose removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace WindowFuneral.Tests
{
    /// <summary>One start of WindowFuneral.exe under Mono, in a temp folder of its own, as a user would start it.</summary>
    internal sealed class Run : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each Run gets its own folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wf-" + Guid.NewGuid().ToString("N"));
        public string Log { get { return Path.Combine(Dir, "log"); } }
        public string Data { get { return Path.Combine(Dir, "graves"); } }
        public string Settings { get { return Path.Combine(Dir, "settings.txt"); } }
        public string ExitFile { get { return Path.Combine(Dir, "exit"); } }
        public string Fake { get { return Path.Combine(Dir, "windows.txt"); } }
        /// <summary>
        /// A new Graveyard over Data is built on every read; none is kept.
        /// </summary>
        public Graveyard Yard { get { return new Graveyard(Data); } }

        public Run() { Directory.CreateDirectory(Dir); }

        /// <summary>
        /// Start hands this assembly location to mono as the program to run.
        /// </summary>
        public static string Exe { get { return typeof(Graveyard).Assembly.Location; } }

        /// <summary>The test switches every fake-file run takes, then the given ones.</summary>
        public string[] Args(params string[] more)
        {
            List<string> a = new List<string> { "--fake", Fake, "--log", Log, "--data", Data, "--settings", Settings, "--exit-file", ExitFile };
            a.AddRange(more);
            return a.ToArray();
        }

        public Process Start(IDictionary<string, string> env, params string[] args)
        {
            StringBuilder line = new StringBuilder("\"" + Exe + "\"");
            // Each argument is wrapped in double quotes so that a path containing spaces stays one
            // argument.
            foreach (string a in args) line.Append(" \"").Append(a).Append('"');
            ProcessStartInfo psi = new ProcessStartInfo("mono", line.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = Dir;
            if (env != null)
                foreach (KeyValuePair<string, string> kv in env)
                {
                    // A null value removes the variable from the inherited environment, and any
                    // other value sets or overrides it.
                    if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key);
                    else psi.EnvironmentVariables[kv.Key] = kv.Value;
                }
            return Process.Start(psi);
        }

        /// <summary>Runs to the end; the exit code, with standard error.</summary>
        public int Finish(int seconds, out string error, params string[] args)
        {
            using (Process p = Start(null, args))
            {
                // Standard error is read to its end before the wait, so the child cannot block on
                // a full pipe; the read returns once the stream closes.
                error = p.StandardError.ReadToEnd();
                if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                return p.ExitCode;
            }
        }

        /// <summary>Writes the fake desktop in one step: a reader sees the old file, the new one, or none (unreadable, so nobody dies).</summary>
        public void Windows(params string[] lines)
        {
            string tmp = Fake + ".new";
            // Written without a BOM, with each line ending in \n, so Windows("a", "b") writes
            // "a\nb\n".
            File.WriteAllText(tmp, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
            // File.Move fails if the target exists, so the old file goes first.
            if (File.Exists(Fake)) File.Delete(Fake);
            File.Move(tmp, Fake);
        }

        public List<string> Lines()
        {
            List<string> list = new List<string>();
            try
            {
                // Sharing ReadWrite and Delete lets the log be read while the running program
                // still holds it open.
                using (FileStream fs = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader r = new StreamReader(fs, Encoding.UTF8))
                    for (string l = r.ReadLine(); l != null; l = r.ReadLine()) list.Add(l);
            }
            catch (IOException) { }
            return list;
        }

        public int Count(string prefix)
        {
            int n = 0;
            foreach (string l in Lines()) if (l.StartsWith(prefix, StringComparison.Ordinal)) n++;
            return n;
        }

        public static bool Until(Func<bool> done, double seconds)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done())
            {
                // The condition is checked about every 100 ms and always at least once before
                // giving up.
                if (w.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Ends a run the way a test run ends: through its exit file.</summary>
        public void Stop(Process p)
        {
            // The program is given 20 seconds to see the exit file and leave before it is killed.
            File.WriteAllText(ExitFile, "");
            if (!p.WaitForExit(20000)) p.Kill();
            p.Dispose();
        }

        public void Dispose()
        {
            // Deletion is best effort, so files still held open leave the folder behind without
            // failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
