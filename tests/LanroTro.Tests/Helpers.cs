using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests start processes and windows; one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviTec.GpuLab.Tests
{
    /// <summary>Runs the built program, finds the stand-ins and drives windows.</summary>
    static class Helpers
    {
        public static readonly string Exe = typeof(MainForm).Assembly.Location;

        /// <summary>The repository's stubs/ folder.</summary>
        public static readonly string Stubs = FindStubs();

        static Helpers()
        {
            // The program's settings (ApplicationData) go to a folder of the tests' own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
        }

        static string FindStubs()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/");
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanrotro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts the program as a user would, with its own home folder.</summary>
        public static Process Start(string home, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            return Process.Start(psi);
        }

        /// <summary>Runs the program to its end: exit code and what it printed.</summary>
        public static Tuple<int, string> Run(params string[] args)
        {
            using (var p = Start(TempDir(), args))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(180000), "o programa não terminou");
                return Tuple.Create(p.ExitCode, output);
            }
        }

        /// <summary>
        /// Runs body on the one thread that serves as the program's window thread in every test
        /// (Mono's windows hand work back to the thread that made the first one), pumping its
        /// messages while body waits.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null) throw new Exception("Falha na janela", error);
        }

        static readonly BlockingCollection<Action> Work = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return work;
        }

        /// <summary>Processes window messages until done holds, or fails after seconds.</summary>
        public static void PumpUntil(Func<bool> done, int seconds, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "tempo esgotado: " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Answers every dialog the window shows from now on: a file dialog gets the next of files
        /// and Open; a message is closed, its text noted (Mono's message box keeps it in a field
        /// of its own).
        /// </summary>
        public static List<string> DismissDialogs(Form main, params string[] files)
        {
            var texts = new List<string>();
            var answers = new Queue<string>(files);
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (var d in Application.OpenForms.Cast<Form>().Where(x => x != main).ToList())
                {
                    var open = Find<Button>(d, b => b.Text == "Open");
                    if (open != null)
                    {
                        Find<ComboBox>(d, c => c.Text == "").Text = answers.Dequeue();
                        open.PerformClick();
                        continue;
                    }
                    var field = d.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    texts.Add(field != null ? (string)field.GetValue(d) : d.Text);
                    d.Close();
                }
            };
            timer.Start();
            main.Disposed += delegate { timer.Dispose(); };
            return texts;
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && match(t)) return t;
                var inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public static void Click(Control root, string text)
        {
            Find<Button>(root, b => b.Text == text).PerformClick();
        }
    }
}
