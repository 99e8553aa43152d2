/*
 * Unpacks an embedded zip resource into a per-user data folder, then opens the WinForms window
 * from the unpacked files. Main chooses the data root from an environment variable or local
 * application data, extracts the entries not yet on disk, and points native DLL loading and
 * managed assembly resolution at the bundle folder before it calls Run. In smoke mode, set by a
 * command-line flag, logs and errors go to files in the root instead of to dialogs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Program {
    /// <summary>
    /// Set once in Main and read by the window and by Log; both stay null if Main fails before
    /// assigning them.
    /// </summary>
    internal static string Root, Bundle;
    internal static bool Smoke;

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool SetDllDirectory(string path);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    internal static void Log(string value) {
        // Writes only in smoke mode, appending one line per call with a round-trip ("O")
        // timestamp.
        if (Smoke) File.AppendAllText(Path.Combine(Root,"smoke-log.txt"),DateTime.Now.ToString("O")+" "+value+Environment.NewLine);
    }

    [STAThread] static void Main(string[] args) {
        try {
            Smoke = Array.IndexOf(args, "--smoke-test") >= 0;
            Root = Environment.GetEnvironmentVariable("WHITEHAT_DATA_DIR");
            if (string.IsNullOrWhiteSpace(Root)) Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhiteHat");
            // A full, normalised path is needed because the containment checks below compare
            // string prefixes against Bundle.
            Root = Path.GetFullPath(Root);
            Bundle = Path.Combine(Root, "app-0505fd20e5ad");
            Directory.CreateDirectory(Bundle);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle.zip"))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // Directory entries have an empty Name and are skipped; their folders are
                    // created when a file inside them is extracted.
                    if (!string.IsNullOrEmpty(entry.Name)) {
                        string destination = Path.GetFullPath(Path.Combine(Bundle, entry.FullName));
                        // An entry such as "../x.dll" resolves outside Bundle and aborts start-up;
                        // the trailing separator also rejects a sibling folder whose name merely
                        // begins with Bundle's name.
                        if (!destination.StartsWith(Bundle + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid application package.");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Files already on disk are kept, so later launches do not rewrite them
                        // even if the embedded resource has changed.
                        if (!File.Exists(destination)) entry.ExtractToFile(destination, false);
                    }
                }
            }
            SetDllDirectory(Bundle);
            // Resolves any assembly that cannot be found otherwise from Bundle by its simple name
            // plus ".dll"; returning null lets the load fail normally.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e) {
                string path = Path.Combine(Bundle, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            SetProcessDPIAware();
            Run();
        } catch (Exception ex) {
            // Root is still null if the failure came before it was assigned, so the error falls
            // back to a dialog.
            if (Smoke && Root != null) File.WriteAllText(Path.Combine(Root, "smoke-error.txt"), ex.ToString());
            else MessageBox.Show("WhiteHat could not open.\n\n" + ex.Message, "WhiteHat", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// NoInlining keeps Run a separate method, so the window type and the WebView2 types it uses
    /// are resolved only when Run is compiled, after Main has registered the resolver.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] static void Run() {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new WhiteHatWindow());
    }
}
