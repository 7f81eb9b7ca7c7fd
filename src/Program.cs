using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorviTec.GpuLab
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Fixture mode sleeps args[1] seconds and then exits with args[2] as the exit code, so
            // "--fixture 2 5" waits two seconds and returns 5; a non-numeric value makes int.Parse
            // throw.
            if (args.Length >= 3 && args[0] == "--fixture")
            {
                Thread.Sleep(int.Parse(args[1]) * 1000);
                return int.Parse(args[2]);
            }
            // "--selftest" is matched at any position, and SelfTest.Run's result becomes the
            // process exit code.
            if (args.Contains("--selftest"))
                return SelfTest.Run(Console.Out);
            if (args.Length >= 2 && args[0] == "--sample-report")
            {
                // The report is written as UTF-8 without a byte-order mark.
                File.WriteAllText(args[1], Report.BuildHtml(SampleData.Session()), new UTF8Encoding(false));
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Capture runs after visual styles are set but before the crash handlers and the
            // single-instance check, so it works while another instance is open.
            if (args.Length >= 2 && args[0] == "--capture")
                return Capture(args[1]);

            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Crash(e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Crash(e.ExceptionObject as Exception);
            };

            bool created;
            // The mutex is requested as initially owned; created is false when another process
            // already holds this name, and that path exits with code 1.
            using (var mutex = new Mutex(true, "LanroTro_SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("O " + AppInfo.Name + " já está aberto.", AppInfo.Name);
                    return 1;
                }
                Application.Run(new MainForm());
            }
            return 0;
        }

        static void Crash(Exception ex)
        {
            // Write errors are swallowed so the message box still appears; ex can be null when the
            // unhandled object is not an Exception.
            try { File.AppendAllText(Path.Combine(AppInfo.LogDirectory, "erros.log"), DateTime.Now + "  " + ex + "\r\n"); }
            catch (Exception) { }
            MessageBox.Show("Ocorreu um erro inesperado:\n\n" + (ex == null ? "desconhecido" : ex.Message) +
                "\n\nDetalhes em " + AppInfo.LogDirectory, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Auto-captura das páginas em PNG.</summary>
        static int Capture(string dir)
        {
            Directory.CreateDirectory(dir);
            var f = new MainForm();
            f.FillDemo();
            f.Show();
            var pages = new[] { "bancada", "componentes", "relatorios", "sobre" };
            foreach (var p in pages)
            {
                f.SelectPageForCapture(p);
                // deixa renderizar, processando as mensagens
                for (int k = 0; k < 20; k++) { Application.DoEvents(); Thread.Sleep(25); }
                f.Refresh();
                for (int k = 0; k < 10; k++) { Application.DoEvents(); Thread.Sleep(25); }
                using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                {
                    using (var g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, f.ClientSize);
                    bmp.Save(Path.Combine(dir, p + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            f.Close();
            return 0;
        }
    }
}
