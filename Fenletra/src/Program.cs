using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Fenletra
{
    static class Program
    {
        private static System.Threading.Mutex? _mutex;
        public const int HWND_BROADCAST = 0xFFFF;
        /// <summary>
        /// Registering the same string gives the same message id in every process, so the running
        /// copy's window can recognise the broadcast.
        /// </summary>
        public static readonly uint WM_SHOW_FENLETRA = RegisterWindowMessage("FENLETRA_RESTORE_SHOW_APP");

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Карантин для файлов, принесённых второму экземпляру, пока запущен первый.
        /// Лежит в  %LOCALAPPDATA%\fenletra\inbox, а НЕ в %TEMP% — на некоторых машинах
        /// (корп. GPO) на %TEMP% висит ограничение «запрещено выполнение сценариев».
        /// </summary>
        public static string InboxDir
        {
            get
            {
                // The getter creates the folder on every read, so callers can copy into it without
                // checking first.
                string d = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "fenletra", "inbox");
                System.IO.Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>Путь конфига, переданного при запуске.
        /// null, если экземпляр открыт без конфига.</summary>
        public static string? StartupConfigFile { get; internal set; }

        /// <summary>Первый аргумент с расширением конфига (.ovpn/.conf), существующий на диске.
        /// Имя файла не ограничиваем.</summary>
        private static string? FindConfigArg(string[] args)
        {
            foreach (string a in args)
            {
                // Switches such as --minimized are skipped so they are never taken as a config
                // path.
                if (a.StartsWith("--")) continue;
                string ext = System.IO.Path.GetExtension(a).ToLowerInvariant();
                if ((ext == ".ovpn" || ext == ".conf") && System.IO.File.Exists(a))
                    return System.IO.Path.GetFullPath(a);
            }
            return null;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Единственный экземпляр. Проверка именованного мьютекса идёт ДО
            // ApplicationConfiguration.Initialize(),
            // чтобы проигравший мьютекс экземпляр дошёл до PostMessage за миллисекунды.
            // Новый экземпляр:
            //  1) оставляет файл в инбоксе (в %LOCALAPPDATA%\fenletra\inbox, не в TEMP),
            //  2) шлёт сообщение «покажись».
            _mutex = new System.Threading.Mutex(
                initiallyOwned: true, "Global\\Fenletra_SingleInstance_App", out bool createdNew);

            string? cfg = FindConfigArg(args);

            if (!createdNew)
            {
                if (cfg != null)
                {
                    try
                    {
                        // The GUID prefix keeps two launches with the same file name apart, and
                        // the original name follows "__", e.g. "a.ovpn" becomes "<32 hex
                        // chars>__a.ovpn".
                        string inbox = System.IO.Path.Combine(InboxDir,
                            Guid.NewGuid().ToString("N") + "__" + System.IO.Path.GetFileName(cfg));
                        System.IO.File.Copy(cfg, inbox, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        // The running copy never gets the file, so the user is told here.
                        MessageBox.Show("fenletra could not open " + System.IO.Path.GetFileName(cfg) + ": " + ex.Message,
                            "fenletra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                // Sent as a broadcast because this process has no handle to the running copy's
                // window. It is sent even without a config, so a bare relaunch still brings the
                // window forward.
                PostMessage((IntPtr)HWND_BROADCAST, WM_SHOW_FENLETRA, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            // Only the instance that created the mutex records the startup config.
            StartupConfigFile = cfg;

            // Autostart: не показывать окно при загрузке Windows
            bool startMinimized = args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
                                  && cfg == null;

            ApplicationConfiguration.Initialize();
            Application.Run(new MainWindow(startMinimized));
            // Keeps the mutex referenced until the message loop ends, so the name stays held for
            // the whole run.
            GC.KeepAlive(_mutex);
        }
    }
}
