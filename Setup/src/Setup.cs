/*
 * Installs the application by unpacking a zip bundle embedded in the executable's resources into a
 * fresh temp folder and running its install.ps1 with the system Windows PowerShell. With no
 * arguments, Main shows a marquee dialog and runs Install on a worker thread. With
 * "--simulate-install <folder>", it runs Install directly, passing extra script switches and
 * writing errors to stderr. Install returns 0 on success and 1 on any error, then removes its temp
 * folder when it can.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
internal static class Setup {
    [STAThread]
    static int Main(string[] args) {
        bool simulation = args.Length == 2 && args[0] == "--simulate-install";
        // Any argument list other than the exact two-item simulation form exits with 2 before any
        // UI or mutex.
        if (args.Length != 0 && !simulation) return 2;
        if (simulation) return Install(args, true);
        bool made;
        // The session-local named mutex lets only one interactive setup run at a time, while
        // simulation runs skip this check.
        using (Mutex mutex = new Mutex(true, @"Local\Solderel-RalnoTec-Setup", out made)) {
            if (!made) { MessageBox.Show("Pemasangan KC Kasir sedang berjalan.", "KC Kasir"); return 1; }
            Application.EnableVisualStyles();
            int result = 1;
            using (Form form = new Form()) {
                form.Text = "Memasang KC Kasir"; form.Width = 390; form.Height = 140;
                form.FormBorderStyle = FormBorderStyle.FixedDialog; form.ControlBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Controls.Add(new Label(){ Text = "Menyiapkan aplikasi dan memeriksa berkas…", AutoSize = true, Left = 18, Top = 20 });
                form.Controls.Add(new ProgressBar(){ Left = 18, Top = 49, Width = 335, Height = 16, Style = ProgressBarStyle.Marquee });
                // Install runs off the UI thread so the dialog keeps painting, and result keeps
                // its default of 1 until Install returns.
                form.Shown += async delegate { result = await Task.Run(delegate { return Install(args, false); }); form.Close(); };
                Application.Run(form);
            }
            return result;
        }
    }
    static int Install(string[] args, bool simulation) {
        string temp = Path.Combine(Path.GetTempPath(), "kc-kasir-setup-" + Guid.NewGuid().ToString("N"));
        try {
            string extra = "";
            if (simulation) {
                string root = Path.GetFullPath(args[1]);
                // The folder must be given as an absolute path, contain no quote because it is
                // placed inside a quoted argument, and be missing or empty.
                if (!Path.IsPathRooted(args[1]) || root.IndexOf('"') >= 0 || (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length != 0))
                    throw new IOException("Simulasi memerlukan folder tujuan kosong.");
                // Trimming a trailing backslash keeps it from escaping the closing quote, so
                // C:\Target\ is passed as "C:\Target".
                extra = " -NoLaunch -NoShortcuts -InstallPath \"" + root.TrimEnd('\\') + "\"";
            }
            Directory.CreateDirectory(temp);
            using (Stream bundle = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalnoTec.bundle"))
            using (ZipArchive archive = new ZipArchive(bundle, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // Each entry must resolve inside temp; an entry such as ..\x or one with a
                    // drive colon aborts the whole install.
                    string path = Path.GetFullPath(Path.Combine(temp, entry.FullName));
                    if (!path.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(":")) throw new IOException("Jalur installer tidak valid.");
                    // An entry with an empty Name is a directory entry, since its FullName ends in
                    // a slash.
                    if (entry.Name == "") Directory.CreateDirectory(path);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(path)); using (Stream source = entry.Open())
                            using (Stream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(target); }
                }
            string powershell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            ProcessStartInfo info = new ProcessStartInfo(powershell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(temp, "install.ps1") + "\"" + extra);
            // Limiting PSModulePath to the system Modules folder keeps user module paths out of
            // the script's search path.
            info.EnvironmentVariables["PSModulePath"] = Path.Combine(Path.GetDirectoryName(powershell), "Modules");
            info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardError = true;
            using (Process process = Process.Start(info)) {
                // Stderr is read to the end before waiting, so a full redirected pipe cannot block
                // the child process forever.
                string errors = process.StandardError.ReadToEnd(); process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException(errors.Trim());
            }
            return 0;
        } catch (Exception error) {
            if (simulation) Console.Error.WriteLine(error.Message);
            else MessageBox.Show(error.Message, "Pemasangan KC Kasir", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        } finally {
            if (Directory.Exists(temp)) {
                // The folder is deleted only if it still sits directly under the temp path with
                // the setup prefix, and a failed delete leaves it in place.
                string parent = Path.GetDirectoryName(temp).TrimEnd('\\');
                if (parent.Equals(Path.GetTempPath().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFileName(temp).StartsWith("kc-kasir-setup-"))
                    try { Directory.Delete(temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
