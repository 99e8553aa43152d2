/*
 * Hosts the bundled web site in a WebView2 control inside a WinForms form. After the form is shown
 * it creates a browser environment with its profile under the data root, answers every request for
 * the app's virtual host from the extracted site folder, keeps navigation on that host and hands
 * other http(s) links to the system browser. Paths under /downloads/ are copied through a save
 * dialog instead of being navigated to. In smoke mode the window sits off-screen and SmokeTest
 * probes the loaded page, writes a result and a screenshot to the root, then closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class WhiteHatWindow : Form {
    private WebView2 web;

    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int command);

    public WhiteHatWindow() {
        Text = "WhiteHat — Your cybersecurity training ground."; Size = new Size(1380, 960); MinimumSize = new Size(400, 680);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(10, 16, 14);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(web);
        // An unattended smoke run keeps the window off-screen and out of the taskbar, while the
        // form still gets the handle WebView2 needs.
        if (Program.Smoke) { ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-3000, 0); }
        // Setup runs in Shown because it awaits; any failure reaches the catch below, which closes
        // the form and so ends Application.Run.
        Shown += async delegate {
            try {
                Program.Log("Window shown; creating environment");
                // In smoke mode these flags keep rendering active even though the window is
                // off-screen.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "BrowserData"), Program.Smoke ? new CoreWebView2EnvironmentOptions("--disable-backgrounding-occluded-windows --disable-renderer-backgrounding") : null);
                Program.Log("Environment ready");
                await web.EnsureCoreWebView2Async(env);
                Program.Log("WebView ready");
                if (Program.Smoke) {
                    ShowWindow(Handle, 4);
                    Program.Log("Host visible=" + Visible + " web=" + web.Visible + " bounds=" + web.Bounds);
                }
                // The filter and handler are registered before Source is set, so even the first
                // page request is served from disk and the host never has to exist on a network.
                web.CoreWebView2.AddWebResourceRequestedFilter("https://whitehat.example/*", CoreWebView2WebResourceContext.All);
                web.CoreWebView2.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs request) {
                    Program.Log("Asset " + request.Request.Uri);
                    Uri uri = new Uri(request.Request.Uri);
                    string baseDir = Path.GetFullPath(Path.Combine(Program.Bundle, "site"));
                    // Example: "/css/app%20main.css" becomes "css\app main.css" relative to the
                    // site folder.
                    string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    if(string.IsNullOrEmpty(relative)) relative = "index.html";
                    string path = Path.GetFullPath(Path.Combine(baseDir, relative));
                    // Paths that resolve outside the site folder, such as an encoded "..", are
                    // answered with a 404 just like missing files.
                    if(!path.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) {
                        request.Response = env.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain"); return;
                    }
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    // Unlisted extensions fall back to octet-stream; with nosniff below, the
                    // browser will not guess a different type.
                    string type = ext == ".html" ? "text/html; charset=utf-8" : ext == ".js" ? "text/javascript" : ext == ".css" ? "text/css" : ext == ".json" || ext == ".webmanifest" ? "application/json" : ext == ".svg" ? "image/svg+xml" : ext == ".png" ? "image/png" : ext == ".jpg" ? "image/jpeg" : ext == ".ttf" ? "font/ttf" : ext == ".pdf" ? "application/pdf" : ext == ".wasm" ? "application/wasm" : "application/octet-stream";
                    // Each request reads the whole file into memory; no-cache makes the page
                    // revalidate instead of reusing stale copies.
                    request.Response = env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(path)), 200, "OK", "Content-Type: " + type + "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-cache");
                };
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                web.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs p) {
                    // Every permission request is denied without prompting the user.
                    p.State = CoreWebView2PermissionState.Deny;
                };
                web.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs n) {
                    // No second WebView window is ever created; only http(s) targets reach the
                    // system browser.
                    n.Handled = true; OpenExternal(n.Uri);
                };
                web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs n) {
                    Program.Log("Navigate " + n.Uri);
                    // Checks run in order: unparseable URIs are cancelled, about and blob pass,
                    // other hosts are cancelled and opened externally, and only then are paths on
                    // the app's own host examined.
                    Uri uri; if(!Uri.TryCreate(n.Uri, UriKind.Absolute, out uri)) { n.Cancel = true; return; }
                    if(uri.Scheme == "about" || uri.Scheme == "blob") return;
                    if(uri.Host != "whitehat.example") { n.Cancel = true; OpenExternal(n.Uri); return; }
                    // A bare root keeps its fragment, so "/#lesson" becomes "/index.html#lesson".
                    if(uri.AbsolutePath == "/") { n.Cancel = true; web.CoreWebView2.Navigate("https://whitehat.example/index.html" + uri.Fragment); return; }
                    // Navigation to a download path is always cancelled, so the page stays put; if
                    // the file is missing or lies outside the site folder nothing else happens.
                    if(uri.AbsolutePath.StartsWith("/downloads/")) {
                        n.Cancel = true;
                        string baseDir = Path.GetFullPath(Path.Combine(Program.Bundle, "site"));
                        string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                        string source = Path.GetFullPath(Path.Combine(baseDir, relative));
                        if(source.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(source)) {
                            using(SaveFileDialog save = new SaveFileDialog()) {
                                save.FileName = Path.GetFileName(source); save.Filter = "PDF documents|*.pdf";
                                // The dialog filter offers only PDF files, and an existing target
                                // file is overwritten.
                                if(save.ShowDialog(this) == DialogResult.OK) File.Copy(source, save.FileName, true);
                            }
                        }
                    }
                };
                web.CoreWebView2.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs d) {
                    // Allow the WebView download flow; C# above intercepts the first-party PDF assets.
                    d.Handled = false;
                };
                // SmokeTest runs on each completed navigation; the first run that finishes closes
                // the form.
                if (Program.Smoke) web.CoreWebView2.NavigationCompleted += SmokeTest;
                if (Program.Smoke) web.CoreWebView2.DOMContentLoaded += delegate { Program.Log("DOM ready"); };
                web.Source = new Uri("https://whitehat.example/index.html");
            } catch (Exception ex) {
                if (Program.Smoke) {
                    File.WriteAllText(Path.Combine(Program.Root, "smoke-error.txt"), ex.ToString());
                    Environment.ExitCode = 1;
                    Close();
                } else {
                    MessageBox.Show("WhiteHat needs the free Microsoft Edge WebView2 Runtime.\n\nInstall it from https://developer.microsoft.com/microsoft-edge/webview2/ and reopen the app.\n\nYour learning data will remain on this device.\n\n" + ex.Message, "WhiteHat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
            }
        };
        // The WebView2 control is disposed when the form closes.
        FormClosed += delegate { web.Dispose(); };
    }
    // Mono's shell execute on Linux fails for a URL before it reaches xdg-open, so there xdg-open is
    // called directly, with the URL quoted as one argument.
    private static void OpenExternal(string value) {
        // Anything other than an absolute http or https URI is ignored, so schemes such as mailto
        // or file never start a process.
        Uri uri; if(Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http")) Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri + "\"") : new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
    /// <summary>
    /// Being async void, it must catch its own exceptions; every failure writes smoke-error.txt,
    /// sets exit code 1 and closes the form.
    /// </summary>
    async void SmokeTest(object sender, CoreWebView2NavigationCompletedEventArgs e) {
        try {
            Program.Log("Navigation complete " + e.IsSuccess + " " + e.WebErrorStatus);
            if(!e.IsSuccess) throw new Exception("Navigation failed: " + e.WebErrorStatus + " at " + web.Source);
            // Gives page scripts 1.8 seconds after navigation completes before the document is
            // probed.
            await System.Threading.Tasks.Task.Delay(1800);
            Program.Log("Checking document");
            // A marker is written, checked inside the probe and then removed, so a passing run
            // leaves localStorage as it found it.
            await web.ExecuteScriptAsync("localStorage.setItem('__smoke__','ok')");
            string result = await web.ExecuteScriptAsync("JSON.stringify({title:document.title,hero:!!document.querySelector('.hero'),leaderboard:document.body.innerText.includes('Leaderboard'),storage:localStorage.getItem('__smoke__')==='ok',offline:location.hostname==='whitehat.example',concepts:document.querySelectorAll('.path-card').length})");
            await web.ExecuteScriptAsync("localStorage.removeItem('__smoke__')");
            // ExecuteScriptAsync returns its result JSON-encoded, so the stringified object is
            // saved as a quoted JSON string.
            File.WriteAllText(Path.Combine(Program.Root,"smoke-result.json"),result);
            // The PNG screenshot is written to the root before the form closes.
            using(FileStream image=File.Create(Path.Combine(Program.Root,"desktop.png"))) await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            Close();
        } catch(Exception ex) { File.WriteAllText(Path.Combine(Program.Root,"smoke-error.txt"),ex.ToString()); Environment.ExitCode=1; Close(); }
    }
}
