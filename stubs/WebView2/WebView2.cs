// Stand-in for the WebView2 runtime, which does not run on Linux: only the members that WhiteHat
// uses. Pages are parsed with AngleSharp and shown plainly as their text and links; scripts run in
// Jint through AngleSharp.Js.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Scripting;
using Jint;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, ErrorHttpInvalidServerResponse }

    // Browser switches mean nothing to the stand-in.
    public class CoreWebView2EnvironmentOptions { public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) {} }
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            Directory.CreateDirectory(userDataFolder); return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode };
        }
    }
    public class CoreWebView2WebResourceResponse { internal Stream Content; internal int StatusCode; }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request { get; internal set; } public CoreWebView2WebResourceResponse Response { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Handled { get; set; } }
    // The plain view has no status bar, dev tools or context menu, so these change nothing.
    public class CoreWebView2Settings { public bool IsStatusBarEnabled { get; set; } public bool AreDevToolsEnabled { get; set; } public bool AreDefaultContextMenusEnabled { get; set; } }

    public class CoreWebView2 {
        readonly WinForms.WebView2 view; readonly List<Regex> filters = new List<Regex>();
        readonly IBrowsingContext context = BrowsingContext.New(Configuration.Default.WithJs());
        readonly LocalStorage storage = new LocalStorage();
        internal string Source; IDocument document;
        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        // Never raised: no bundled page asks for a permission, and first-party downloads are taken over in NavigationStarting.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler DOMContentLoaded;

        // A '*' in a filter stands for any run of characters.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$")); }

        public async void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            // The fragment stays with the page and is never requested.
            var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = new Uri(uri).GetLeftPart(UriPartial.Query) } };
            if (filters.Exists(f => f.IsMatch(requested.Request.Uri))) WebResourceRequested?.Invoke(this, requested);
            var response = requested.Response; bool ok = response != null && response.StatusCode / 100 == 2;
            if (ok) {
                document = await context.OpenAsync(r => r.Content(response.Content, true).Address(uri));
                // AngleSharp.Js gives body no innerText and the page no localStorage: both are added here.
                Engine().SetValue("localStorage", storage).Execute("Object.defineProperty(Object.getPrototypeOf(document.body),'innerText',{get(){return this.textContent}})");
                Show();
                DOMContentLoaded?.Invoke(this, EventArgs.Empty);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = ok ? CoreWebView2WebErrorStatus.Unknown : response == null ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse });
        }

        internal Engine Engine() { return context.GetService<JsScriptingService>().GetOrCreateJint(document); }

        // Lays the body out top to bottom: each text run as a label and each a[href] as a link.
        void Show() {
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.White, Padding = new Padding(16) };
            foreach (INode node in document.Body.GetDescendants()) {
                var link = node as IHtmlAnchorElement;
                if (link != null && link.HasAttribute("href")) {
                    var label = new LinkLabel { Text = Plain(link.TextContent), AutoSize = true };
                    label.LinkClicked += delegate { Follow(link.Href, link.Target == "_blank"); };
                    page.Controls.Add(label);
                } else if (node.NodeType == NodeType.Text && node.ParentElement.Closest("a[href]") == null) {
                    string text = Plain(node.TextContent);
                    if (text != "") page.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(view.ClientSize.Width - 48, 0) });
                }
            }
            while (view.Controls.Count > 0) view.Controls[0].Dispose();
            view.Controls.Add(page);
        }
        static string Plain(string text) { return Regex.Replace(text, @"\s+", " ").Trim(); }

        // A target="_blank" link asks for a new window first and is followed only if no handler takes it.
        void Follow(string uri, bool newWindow) {
            if (newWindow) {
                var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
                NewWindowRequested?.Invoke(this, request);
                if (request.Handled) return;
            }
            Navigate(uri);
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
            using (var image = new Bitmap(view.Width, view.Height)) { Draw(view, image, Point.Empty); image.Save(imageStream, ImageFormat.Png); }
            return Task.CompletedTask;
        }
        // Under Mono DrawToBitmap on a container draws none of its children, so each is drawn at its bounds.
        static void Draw(Control control, Bitmap image, Point at) {
            control.DrawToBitmap(image, new Rectangle(at, control.Size));
            foreach (Control child in control.Controls) Draw(child, image, new Point(at.X + child.Left, at.Y + child.Top));
        }

        // Jint reaches these as getItem, setItem and removeItem.
        public class LocalStorage {
            readonly Dictionary<string, string> items = new Dictionary<string, string>();
            public string GetItem(string key) { string value; return items.TryGetValue(key, out value) ? value : null; }
            public void SetItem(string key, string value) { items[key] = value; }
            public void RemoveItem(string key) { items.Remove(key); }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public Uri Source { get { return CoreWebView2?.Source == null ? null : new Uri(CoreWebView2.Source); } set { CoreWebView2.Navigate(value.AbsoluteUri); } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        // Returns the result as JSON, undefined as null, as WebView2 does.
        public Task<string> ExecuteScriptAsync(string script) {
            var engine = CoreWebView2.Engine();
            var json = new JsonSerializer(engine).Serialize(engine.Evaluate(script));
            return Task.FromResult(json.IsUndefined() ? "null" : json.ToString());
        }
    }
}
