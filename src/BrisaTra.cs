/*
 * Serves as the program's entry point. It reads the first command-line switch to choose an
 * embedded preview inside a given parent window, a full run, or the settings window. Before
 * choosing, it installs handlers that append unhandled exceptions to a per-user log file. A
 * startup failure is logged too, and only the settings path shows an error dialog.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BrisaTra
{
    internal static class ProductLinks
    {
        public const string CurrentVersion = "0.14.0";
        public const string CompanyWebsite = "https://vendor.example/";
        public const string ProductWebsite = "https://vendor.example/bee-flight-screensaver";
        public const string PermanentUpdateDownload = "https://vendor.example/private-downloads/7/DOWNLOAD_TOKEN_PLACEHOLDER";
        public const string CompanyLogo = "https://vendor.example/uploads/domains/logo.png";
    }
    internal static class Program
    {
        private static ThreadExceptionEventHandler threadHandler;
        private static UnhandledExceptionEventHandler appDomainHandler;

        /// <summary>
        /// Uses the per-user local application data folder and falls back to the temp folder when
        /// that comes back blank; the log file sits two fixed subfolders below it.
        /// </summary>
        private static string ErrorLogPath()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(dir)) dir = Path.GetTempPath();
            return Path.Combine(dir, "BelleMex Development", "Bee Flight", "BeeFlight-error.log");
        }

        /// <summary>
        /// Creates the folder, then appends a timestamped entry with the full exception text and a
        /// blank separator line; any failure is swallowed so logging never throws from inside an
        /// exception handler.
        /// </summary>
        private static void LogException(Exception ex)
        {
            try
            {
                string path = ErrorLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + ex.ToString() + "\r\n\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Takes the handle either fused to the switch after a colon, so "/p:1234" gives 1234, or
        /// from a separate second argument, so "/p 1234" also gives 1234; "/p:" with nothing after
        /// the colon also falls back to the second argument.
        /// </summary>
        private static IntPtr ParsePreviewHandle(string[] args)
        {
            string raw = "";
            if (args.Length > 0)
            {
                string first = args[0].Trim();
                int idx = first.IndexOf(':');
                if (idx >= 0 && idx + 1 < first.Length) raw = first.Substring(idx + 1).Trim();
            }
            if (string.IsNullOrWhiteSpace(raw) && args.Length > 1) raw = args[1].Trim();

            long value;
            // Non-numeric text and zero both yield IntPtr.Zero, which Main treats as no preview
            // target.
            if (long.TryParse(raw, out value) && value != 0) return new IntPtr(value);
            return IntPtr.Zero;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // No arguments defaults to "/c", which matches neither flag below and so opens
            // settings; lowercasing lets "/S" and "/P" match too.
            string mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "/c";
            bool screenSaverRun = mode.StartsWith("/s") || mode.StartsWith("-s") || mode.StartsWith("/test") || mode.StartsWith("-test");
            bool previewRun = mode.StartsWith("/p") || mode.StartsWith("-p");

            try
            {
                // A failure of the DPI call is ignored so startup continues.
                try { NativeMethods.SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                threadHandler = delegate(object sender, ThreadExceptionEventArgs e) { LogException(e.Exception); };
                appDomainHandler = delegate(object sender, UnhandledExceptionEventArgs e)
                {
                    Exception ex = e.ExceptionObject as Exception;
                    if (ex != null) LogException(ex);
                };
                // Registered before any Application.Run so exceptions raised from the message
                // loops below reach the log.
                Application.ThreadException += threadHandler;
                AppDomain.CurrentDomain.UnhandledException += appDomainHandler;

                if (previewRun)
                {
                    IntPtr parent = ParsePreviewHandle(args);
                    // An unparsable handle or one that is not a live window ends the process
                    // without showing anything.
                    if (parent != IntPtr.Zero && NativeMethods.IsWindow(parent))
                        Application.Run(new EmbeddedPreviewForm(parent, BeeSettings.Load()));
                    return;
                }

                if (screenSaverRun)
                {
                    Application.Run(new SaverContext(BeeSettings.Load()));
                    return;
                }

                Application.Run(new SettingsForm());
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Preview and full runs fail silently with only the log entry.
                bool showDialog = !previewRun && !screenSaverRun;
                if (showDialog)
                {
                    try
                    {
                        MessageBox.Show("BelleMex Bee Flight could not open its Settings window.\r\n\r\nA diagnostic log was saved here:\r\n" + ErrorLogPath(), "BelleMex Bee Flight", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch { }
                }
            }
        }
    }
}
