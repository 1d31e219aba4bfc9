// Stand-in for Microsoft.Web.WebView2.Core (Microsoft Edge WebView2): the enums, settings and event
// argument types that KC Kasir calls, under the real API's names. The browser work is done by
// headless Chromium over the DevTools protocol (see Browser.cs, CoreWebView2.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2PrintMediaSize { Default, Custom }
    public enum CoreWebView2PrintCollation { Default, Collated, Uncollated }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None, FileFailed, NetworkFailed = 12, UserCanceled = 26 }
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError, ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Deferral
    {
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal Task Task { get { return done.Task; } }
        public void Complete() { done.TrySetResult(true); }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2 Owner;
        bool scripts = true;
        public bool IsScriptEnabled { get { return scripts; } set { scripts = value; if (Owner != null) Owner.ApplyScriptSetting(); } }
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public int Copies { get; set; } = 1;
        public CoreWebView2PrintCollation Collation { get; set; }
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public string PrinterName { get; set; } = "";
    }

    /// <summary>
    /// Only SetHeader exists here, stored under names that ignore case, while WebView2's header
    /// collection also offers GetHeader, Contains and RemoveHeader.
    /// </summary>
    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal bool Changed;
        public void SetHeader(string name, string value) { Values[name] = value; Changed = true; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, Dictionary<string, object> headers)
        {
            Uri = uri;
            if (headers != null) foreach (var h in headers) Headers.Values[h.Key] = Convert.ToString(h.Value);
        }
        /// <summary>
        /// Uri is read-only and there is no Method or Content here, unlike WebView2, where a
        /// request's Uri, Method and Content can be read and set.
        /// </summary>
        public string Uri { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers)
        {
            Content = content; StatusCode = status; ReasonPhrase = reason; RawHeaders = headers ?? "";
        }
        internal readonly string RawHeaders;
        internal readonly Stream Content;
        internal readonly int StatusCode;
        internal readonly string ReasonPhrase;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context) { Request = request; ResourceContext = context; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool user, ulong id) { Uri = uri; IsUserInitiated = user; NavigationId = id; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, int status, CoreWebView2WebErrorStatus error, ulong id) { IsSuccess = success; HttpStatusCode = status; WebErrorStatus = error; NavigationId = id; }
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        public ulong NavigationId { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
        public string TryGetWebMessageAsString()
        {
            var value = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(WebMessageAsJson) as string;
            if (value == null) throw new ArgumentException("The web message is not a string.");
            return value;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        internal CoreWebView2Deferral Deferral;
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = Deferral ?? new CoreWebView2Deferral(); }
    }

    /// <summary>
    /// These arguments carry no Uri or PermissionKind and offer no deferral, unlike WebView2's, so
    /// a handler of this stub can only set State and Handled.
    /// </summary>
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2FrameCreatedEventArgs : EventArgs
    {
        internal CoreWebView2FrameCreatedEventArgs(CoreWebView2Frame frame) { Frame = frame; }
        public CoreWebView2Frame Frame { get; }
    }

    public class CoreWebView2Frame
    {
        internal CoreWebView2Frame(string id, string name) { Id = id; Name = name; }
        internal readonly string Id;
        public string Name { get; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        internal void RaiseStarting(CoreWebView2NavigationStartingEventArgs e) { NavigationStarting?.Invoke(this, e); }
        internal void RaiseCompleted(CoreWebView2NavigationCompletedEventArgs e) { NavigationCompleted?.Invoke(this, e); }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string path) { ResultFilePath = path; }
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public event EventHandler<object> StateChanged;
        /// <summary>
        /// Only the first call, made while the download is still InProgress, changes State and
        /// raises StateChanged, so a download in this stub reaches one final state and never
        /// resumes. WebView2's operation can also be paused, resumed or canceled by the caller.
        /// </summary>
        internal void Finish(CoreWebView2DownloadState state, CoreWebView2DownloadInterruptReason reason)
        {
            if (State != CoreWebView2DownloadState.InProgress) return;
            State = state; InterruptReason = reason;
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation) { DownloadOperation = operation; ResultFilePath = operation.ResultFilePath; }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }
}
