/*
 * Runs a desktop launcher that starts a bundled PHP built-in web server as a hidden child process,
 * puts an icon in the system tray, and opens the web app in a browser app window once the server
 * answers. Main takes a named mutex so a second launch only opens another browser window on the
 * running server. It checks that the engine and app folder exist before starting anything. The
 * tray menu restarts or stops the server through the shared _phpProcess field, and Application.Run
 * keeps the process alive until the Exit item ends the message loop.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace TalsaDex
{
    public class Program
    {
        /// <summary>
        /// Only set when this launcher starts the server itself; stays null if a server was already
        /// answering on the port, so StopPhpServer never kills a server it did not start.
        /// </summary>
        private static Process _phpProcess = null;
        private static NotifyIcon _trayIcon = null;
        private static ContextMenuStrip _trayMenu = null;
        /// <summary>
        /// The port is repeated in this URL, so changing _port also requires changing this string.
        /// </summary>
        private static string _appUrl = "http://127.0.0.1:8000/";
        private static int _port = 8000;
        /// <summary>
        /// Root for the bundled php and app folders and the icon file.
        /// </summary>
        private static string _baseDir = AppDomain.CurrentDomain.BaseDirectory;

        [STAThread]
        public static void Main(string[] args)
        {
            // 1. Mutex Protection - Hanya satu copy TalsaDex yang berjalan
            bool isNew;
            // Creating the mutex with initial ownership reports through isNew whether another
            // launcher already holds this name; the using block keeps it held until Main returns.
            using (var mutex = new System.Threading.Mutex(true, "TalsaDex_BeautySoft_SingleInstance", out isNew))
            {
                if (!isNew)
                {
                    // A second launch does not start another server; it only opens a window on the
                    // port the first instance serves.
                    OpenBrowserWindow(_appUrl);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // 2. Cek kelengkapan file engine dan modul aplikasi
                if (!VerifyAppIntegrity())
                {
                    MessageBox.Show("Integritas sistem tidak valid. File engine atau modul penting tidak ditemukan. Silakan pasang ulang aplikasi TalsaDex.", 
                                    "TalsaDex Security Protection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // 3. Jalankan Backend Server PHP secara otomatis (tanpa jendela)
                StartPhpServer();

                // 4. Jalankan system tray icon aplikasi dekstop profesional
                SetupTrayIcon();

                // 5. Tunggu server siap hingga 10 detik, baru buka browser kiosk
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // Runs on a pool thread so the UI thread can enter Application.Run at once;
                    // the browser is opened after the wait even if the server never answered.
                    WaitForServerReady(10);
                    OpenBrowserWindow(_appUrl);
                });

                // 6. Mainloop untuk menjaga aplikasi berjalan di system tray
                Application.Run();

                // Cleanup saat selesai
                StopPhpServer();
            }
        }

        private static void StartPhpServer()
        {
            try
            {
                // If something already answers on the port, nothing is started and _phpProcess
                // keeps its current value.
                if (IsServerAlive()) return;

                // Deteksi file path engine PHP lokal
                string phpPath = Path.Combine(_baseDir, "php", "php.exe");
                string appDir = Path.Combine(_baseDir, "app");
                string publicDir = Path.Combine(appDir, "public");
                string serverFile = Path.Combine(appDir, "server.php");

                // Each of the engine and app folder falls back on its own, so a bundled engine can
                // serve the fallback app folder and the reverse.
                if (!File.Exists(phpPath))
                {
                    // Fallback path jika dijalankan di mesin internal (XAMPP path)
                    phpPath = @"F:\xampp\php\php.exe";
                }
                if (!Directory.Exists(appDir))
                {
                    appDir = @"F:\xampp\htdocs\talsadex";
                    // The public folder and router script are rebuilt so all three paths point
                    // into the same app folder.
                    publicDir = Path.Combine(appDir, "public");
                    serverFile = Path.Combine(appDir, "server.php");
                }

                // Deteksi php.ini dan ext folder portable
                string phpIni = Path.Combine(Path.GetDirectoryName(phpPath), "php.ini");
                string extDir = Path.Combine(Path.GetDirectoryName(phpPath), "ext");
                
                string extArgs = "";
                if (Directory.Exists(extDir))
                {
                    extArgs = $"-d extension_dir=\"{extDir}\" ";
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = phpPath;

                if (File.Exists(phpIni))
                {
                    startInfo.Arguments = $@"{extArgs}-c ""{phpIni}"" -S 0.0.0.0:{_port} -t ""{publicDir}"" ""{serverFile}""";
                }
                else
                {
                    startInfo.Arguments = $@"{extArgs}-S 0.0.0.0:{_port} -t ""{publicDir}"" ""{serverFile}""";
                }

                startInfo.WorkingDirectory = appDir;
                // Jalankan silent/tanpa window hitam terminal
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                // UseShellExecute must be false for CreateNoWindow to take effect on the console
                // process.
                startInfo.UseShellExecute = false;

                _phpProcess = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // Failure is reported but not rethrown, so Main still goes on to the tray icon and
                // browser wait.
                MessageBox.Show($"Gagal menjalankan engine lokal TalsaDex: {ex.Message}", 
                                "TalsaDex Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Cek apakah server sudah berjalan
        private static bool IsServerAlive()
        {
            try
            {
                // Only a success status counts as alive, because GetResponse throws for error
                // statuses as well as for connection failures.
                var req = System.Net.WebRequest.Create($"http://127.0.0.1:{_port}");
                // 1200 ms per probe keeps a failed check short.
                req.Timeout = 1200;
                req.Method = "GET";
                using (var response = req.GetResponse())
                {
                    return true;
                }
            }
            catch { return false; }
        }

        // Tunggu hingga maksimal maxSeconds
        private static void WaitForServerReady(int maxSeconds)
        {
            int attempts = 0;
            // Four probes per second: maxSeconds 10 gives up to 40 probes with 250 ms sleeps,
            // about 10 s of sleeping, plus up to 1.2 s per probe that times out.
            while (attempts < maxSeconds * 4)
            {
                if (IsServerAlive()) break;
                Thread.Sleep(250);
                attempts++;
            }
        }

        // Membuka jendela kiosk mode browser dekstop (Chrome / Edge App Mode)
        private static void OpenBrowserWindow(string url)
        {
            try
            {
                // Each browser is looked for in both Program Files folders; the first existing
                // path is kept.
                string edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe");
                if (!File.Exists(edgePath))
                {
                    edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe");
                }

                string chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe");
                if (!File.Exists(chromePath))
                {
                    chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe");
                }

                // Siapkan profil browser khusus aplikasi di AppData Lokal
                string cookieDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalsaDex", "AppData");
                if (!Directory.Exists(cookieDir))
                {
                    Directory.CreateDirectory(cookieDir);
                }

                if (File.Exists(edgePath))
                {
                    // --app opens the URL in a window without tabs or address bar.
                    string cmdArgs = $@"--app=""{url}"" --user-data-dir=""{cookieDir}"" --window-size=1400,900 --no-first-run --no-default-browser-check --disable-extensions --disable-component-update";
                    // The returned Process may be null; Dispose only releases this handle and does
                    // not close the browser.
                    Process.Start(edgePath, cmdArgs)?.Dispose();
                }
                else if (File.Exists(chromePath))
                {
                    string cmdArgs = $@"--app=""{url}"" --user-data-dir=""{cookieDir}"" --window-size=1400,900 --no-first-run --no-default-browser-check --disable-extensions --disable-component-update";
                    Process.Start(chromePath, cmdArgs)?.Dispose();
                }
                else
                {
                    // With neither browser found, the URL goes to the shell, which opens it with
                    // the default handler.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
                }
            }
            catch (Exception)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            }
        }

        // Setup System Tray Icon
        private static void SetupTrayIcon()
        {
            _trayMenu = new ContextMenuStrip();
            
            var openItem = new ToolStripMenuItem("Buka TalsaDex BeautySoft", null, (s, e) => OpenBrowserWindow(_appUrl));
            // Bold marks the first item as the main action.
            openItem.Font = new Font(openItem.Font, FontStyle.Bold);
            _trayMenu.Items.Add(openItem);
            _trayMenu.Items.Add(new ToolStripSeparator());
            
            _trayMenu.Items.Add("Buka via Jaringan LAN...", null, (s, e) => {
                string lanIp = GetLocalIPAddress();
                string lanUrl = $"http://{lanIp}:{_port}/dashboard";
                MessageBox.Show($"Alamat akses perangkat lain (Dokter/Tablet/HP):\n\n{lanUrl}", "Akses Jaringan LAN TalsaDex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            
            _trayMenu.Items.Add("Restart Server Engine", null, (s, e) => {
                // Stop only kills a process this launcher started, and the 500 ms pause gives the
                // port time to free before StartPhpServer probes it.
                StopPhpServer();
                Thread.Sleep(500);
                StartPhpServer();
                // Shown after StartPhpServer returns, whatever the start attempt did.
                MessageBox.Show("Engine lokal TalsaDex berhasil di-restart.", "TalsaDex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            
            _trayMenu.Items.Add(new ToolStripSeparator());
            
            _trayMenu.Items.Add("Keluar Aplikasi", null, (s, e) => {
                StopPhpServer();
                // Hiding the icon before exiting removes it from the tray at once.
                if (_trayIcon != null) _trayIcon.Visible = false;
                Application.Exit();
            });

            _trayIcon = new NotifyIcon();
            _trayIcon.Text = "TalsaDex BeautySoft - Aktif";
            _trayIcon.ContextMenuStrip = _trayMenu;

            // Icon candidates in order: base folder, bundled public folder, fallback app folder,
            // then the default application icon.
            string favicoPath = Path.Combine(_baseDir, "favicon.ico");
            if (!File.Exists(favicoPath))
            {
                favicoPath = Path.Combine(_baseDir, "app", "public", "favicon.ico");
            }
            if (!File.Exists(favicoPath))
            {
                favicoPath = @"F:\xampp\htdocs\talsadex\public\favicon.ico";
            }

            if (File.Exists(favicoPath))
            {
                // A file that exists but cannot be read as an icon also falls back to the default.
                try { _trayIcon.Icon = new Icon(favicoPath); }
                catch { _trayIcon.Icon = SystemIcons.Application; }
            }
            else
            {
                _trayIcon.Icon = SystemIcons.Application;
            }

            _trayIcon.Visible = true;
            // Double-clicking the tray icon does the same as the bold menu item.
            _trayIcon.DoubleClick += (s, e) => OpenBrowserWindow(_appUrl);
        }

        // Dapatkan IP LAN
        private static string GetLocalIPAddress()
        {
            try
            {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    // The first IPv4 non-loopback address in DNS order wins, so on a machine with
                    // several adapters it may not be the LAN one.
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ip))
                    {
                        return ip.ToString();
                    }
                }
            }
            catch { }
            // Reached on lookup failure or when no IPv4 address qualifies.
            return "127.0.0.1";
        }

        // Matikan proses PHP
        private static void StopPhpServer()
        {
            try
            {
                // If the process already exited, the field is left as it is.
                if (_phpProcess != null && !_phpProcess.HasExited)
                {
                    _phpProcess.Kill();
                    // The catch also covers Kill failing when the process ends between the check
                    // and the call.
                    _phpProcess.Dispose();
                    _phpProcess = null;
                }
            }
            catch { }
        }

        // Verifikasi kelengkapan aset aplikasi (engine PHP dan folder aplikasi)
        private static bool VerifyAppIntegrity()
        {
            try
            {
                string phpPath = Path.Combine(_baseDir, "php", "php.exe");
                // Mirrors StartPhpServer's lookup: the engine must exist in the bundled location
                // or the fallback.
                if (!File.Exists(phpPath) && !File.Exists(@"F:\xampp\php\php.exe")) return false;

                string appDir = Path.Combine(_baseDir, "app");
                string appFallback = @"F:\xampp\htdocs\talsadex";
                // Only the folder is checked, not the public folder or server.php inside it.
                if (!Directory.Exists(appDir) && !Directory.Exists(appFallback)) return false;

                return true;
            }
            catch { return false; }
        }
    }
}
