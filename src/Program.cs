/*
 * Starts a local web app as a desktop program: it finds the project root, starts a PHP `artisan
 * serve` on port 8000 and a Python script if port 3000 is not listening, and waits for port 8000
 * to answer. It then writes a desktop shortcut once and opens the site in an Edge app window or
 * the default browser. IsPortOpen probes decide whether each process is spawned. Each helper
 * catches its own failures, so Main carries on to the browser launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

namespace BrabeRex
{
    static class Program
    {
        /// <summary>
        /// Used by both LaunchAppWindow and the .url shortcut, so the shortcut and the launched
        /// window open the same address.
        /// </summary>
        private const string AppUrl = "http://127.0.0.1:8000?source=desktop_app";
        
        [STAThread]
        static void Main()
        {
            // A folder counts as the project root when it holds "artisan". The sibling
            // "project_obdenex" is tried first, then the parent.
            string appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            
            // Cari folder root proyek (project_obdenex atau parent-nya)
            if (!File.Exists(Path.Combine(appBaseDir, "artisan")) && Directory.Exists(Path.Combine(appBaseDir, "..", "project_obdenex")))
            {
                // GetFullPath collapses the ".." so later paths and the shortcut icon path are
                // absolute.
                appBaseDir = Path.GetFullPath(Path.Combine(appBaseDir, "..", "project_obdenex"));
            }
            else if (!File.Exists(Path.Combine(appBaseDir, "artisan")) && File.Exists(Path.Combine(appBaseDir, "..", "artisan")))
            {
                appBaseDir = Path.GetFullPath(Path.Combine(appBaseDir, ".."));
            }

            // 1. Cek & STart Server Web (Port 8000)
            if (!IsPortOpen("127.0.0.1", 8000))
            {
                // The server process is not awaited here; step 3 polls the port to find out when
                // it is ready.
                StartProcessSilently("php", "artisan serve --host=127.0.0.1 --port=8000", appBaseDir);
            }

            // 2. Cek & Start Bot Python (Port 3000)
            if (!IsPortOpen("127.0.0.1", 3000))
            {
                // If the script is missing, the bot is silently skipped and nothing checks port
                // 3000 again.
                if (File.Exists(Path.Combine(appBaseDir, "bridge_telegram.py")))
                {
                    StartProcessSilently("python", "bridge_telegram.py", appBaseDir);
                }
            }

            // 3. Tunggu server Laravel benar-benar siap di port 8000 (maks 15 percobaan)
            int retry = 0;
            // Each pass costs up to 600 ms for the probe plus 300 ms of sleep, so 15 failed passes
            // take about 13.5 s before the final probe. The loop then exits and the window is
            // opened even if the server never came up.
            while (!IsPortOpen("127.0.0.1", 8000) && retry < 15)
            {
                System.Threading.Thread.Sleep(300);
                retry++;
            }

            // 4. Buat Shortcut di Desktop secara otomatis
            CreateDesktopShortcut(appBaseDir);

            // 5. Buka Aplikasi dalam Mode Aplikasi Standalone (tanpa Address Bar)
            LaunchAppWindow(AppUrl);
        }

        /// <summary>
        /// Returns true only if a TCP connect finishes within 600 ms. A timeout returns false. A
        /// refused connection makes EndConnect throw, which the catch also turns into false.
        /// </summary>
        static bool IsPortOpen(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    var result = client.BeginConnect(host, port, null, null);
                    // On timeout the pending connect is abandoned when the using block disposes
                    // the client.
                    var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(600));
                    if (!success) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// UseShellExecute is false so CreateNoWindow takes effect; the file name must resolve as
        /// an executable, e.g. "php" via the PATH. Errors only go to the console and the caller
        /// continues.
        /// </summary>
        static void StartProcessSilently(string fileName, string args, string workingDir)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = args,
                    WorkingDirectory = workingDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Gagal memulai proses: " + ex.Message);
            }
        }

        static void LaunchAppWindow(string url)
        {
            // Cari Edge atau Chrome di Windows, jalankan mode App (tanpa bar alamat)
            string[] browsers = {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe")
            };

            string browserPath = null;
            // The first Edge path that exists wins, in the order 32-bit Program Files, Program
            // Files, then the per-user install.
            foreach (var b in browsers)
            {
                if (File.Exists(b))
                {
                    browserPath = b;
                    break;
                }
            }

            if (browserPath != null)
            {
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = browserPath,
                        Arguments = $"--app=\"{url}\" --window-size=1366,850",
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                    return;
                }
                catch
                {
                    // Fallback standard
                }
            }

            // Reached when no Edge executable is found or starting it threw. The shell opens the
            // URL with the default handler.
            try
            {
                var defaultInfo = new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                Process.Start(defaultInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Tidak dapat membuka browser: " + ex.Message, "SIMAKSEL", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        static void CreateDesktopShortcut(string projectDir)
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktopPath, "BrabeRex.url");

                // An existing shortcut is never rewritten, so its URL and icon path stay as first
                // written.
                if (!File.Exists(shortcutPath))
                {
                    using (StreamWriter writer = new StreamWriter(shortcutPath))
                    {
                        writer.WriteLine("[InternetShortcut]");
                        writer.WriteLine("URL=" + AppUrl);
                        
                        // Gunakan file .ico statis yang telah disediakan
                        string icoPath = Path.Combine(projectDir, "desktop", "app.ico");
                        // IconFile gets an absolute path inside the project folder, so the icon
                        // breaks if the project moves.
                        if (File.Exists(icoPath))
                        {
                            writer.WriteLine("IconFile=" + icoPath);
                            writer.WriteLine("IconIndex=0");
                        }
                    }
                }
            }
            catch
            {
                // Abaikan jika gagal menulis shortcut
            }
        }
    }
}
