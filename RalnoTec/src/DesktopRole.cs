/*
 * Decides whether this PC is the primary store device, which keeps data locally, or a secondary
 * device bound to a store served from a validated HTTPS origin, and saves that choice as JSON in
 * the data directory. Existing reads the saved role file, or falls back to primary when a local
 * database exists or in self-test. Choose shows a dialog in which a secondary choice is looked up
 * through the account service by Resolve. The saved path (FromSaved) and the online path (Resolve)
 * both go through BoundStore, so every secondary instance carries an origin checked against its
 * store code and the configured zone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage;

namespace RalnoTec
{
    /// <summary>
    /// An instance with Entry null is primary; StoreCode and StoreId are filled only for secondary
    /// instances built by BoundStore.
    /// </summary>
    internal sealed class DesktopRole
    {
        internal const string SettingsFile = "desktop-role.json";
        internal string StoreCode;
        internal string StoreId;
        internal Uri Entry;
        /// <summary>
        /// Secondary is derived from Entry rather than stored, so Save writes the secondary role
        /// exactly when an entry URI exists.
        /// </summary>
        internal bool Secondary { get { return Entry != null; } }
        /// <summary>
        /// Accepts only an absolute HTTPS URL on the default port whose host equals the configured
        /// zone itself, not a subdomain, with no user info, query or fragment, and a path that is
        /// exactly one of four download names. Anything else, including null or a trailing slash,
        /// returns false rather than throwing.
        /// </summary>
        internal static bool OfficialDownload(string address)
        {
            Uri download;
            return Uri.TryCreate(address, UriKind.Absolute, out download) &&
                download.Scheme == Uri.UriSchemeHttps && download.IsDefaultPort &&
                download.IdnHost == Zone() && download.UserInfo.Length == 0 &&
                download.Query.Length == 0 && download.Fragment.Length == 0 &&
                Regex.IsMatch(download.AbsolutePath, @"\A/unduh/kc-kasir-(desktop|mobile|selling|stok)\z");
        }
        /// <summary>
        /// Trims and upper-cases before matching, so " kc-0a1b2c3d4e5f " becomes "KC-0A1B2C3D4E5F";
        /// null is treated as empty and fails. Only hex digits may follow the prefix, for 15
        /// characters in all, which matches the dialog's MaxLength of 15.
        /// </summary>
        internal static string NormalizeCode(string input)
        {
            string value = (input ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(value, @"\AKC-[A-F0-9]{12}\z"))
            {
                throw new InvalidDataException("Masukkan kode toko KC- diikuti 12 angka atau huruf dari PC utama.");
            }
            return value;
        }
        internal static Uri CheckOrigin(string value, string storeId, string zone)
        {
            Uri parsed; string expected = NormalizeCode(storeId).ToLowerInvariant() + "." + zone;
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps ||
                !parsed.IsDefaultPort || !string.Equals(parsed.IdnHost, expected, StringComparison.OrdinalIgnoreCase) ||
                parsed.UserInfo.Length != 0 || parsed.PathAndQuery != "/" || parsed.Fragment.Length != 0)
            {
                throw new InvalidDataException("Alamat yang diterima tidak sesuai dengan identitas toko.");
            }
            return new Uri(parsed, "/desktop-client/");
        }
        /// <summary>
        /// Returns null both for a missing key and for a non-string value such as a number or
        /// nested object, so callers treat wrongly typed fields as absent.
        /// </summary>
        private static string Value(IDictionary<string, object> fields, string key)
        {
            object value; return fields.TryGetValue(key, out value) ? value as string : null;
        }
        /// <summary>
        /// Prefers commercial-config.json beside the executable, then lib/commercial-defaults.json.
        /// It returns an empty dictionary when neither exists, so lookups fall back to the built-in
        /// defaults; malformed JSON throws from the serializer.
        /// </summary>
        private static Dictionary<string, object> Configuration()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "commercial-config.json");
            if (!File.Exists(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", "commercial-defaults.json");
            if (!File.Exists(path)) return new Dictionary<string, object>();
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }
        /// <summary>
        /// Re-reads the configuration on each call; its fallback zone is the same one Resolve uses,
        /// so saved and freshly resolved roles are checked against the same host suffix.
        /// </summary>
        private static string Zone() { return Value(Configuration(), "storeZone") ?? "solderel.my.id"; }
        /// <summary>
        /// A primary marker yields a fresh primary role and ignores the other fields. A role that
        /// is neither primary nor secondary, or contents that deserialize to null, throw. A
        /// secondary record is re-validated through BoundStore, so a hand-edited code or origin is
        /// rejected on load just as it would be when first resolved.
        /// </summary>
        internal static DesktopRole FromSaved(string contents, string zone)
        {
            Dictionary<string, object> saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(contents);
            if (saved != null && Value(saved, "role") == "primary") return new DesktopRole();
            if (saved == null || Value(saved, "role") != "secondary") throw new InvalidDataException("Pilihan peran PC tidak dapat dibaca.");
            return BoundStore(Value(saved, "storeCode"), Value(saved, "storeId"), Value(saved, "origin"), zone);
        }
        /// <summary>
        /// stableId is checked only for being non-blank and at most 100 characters; the origin
        /// check uses the normalized public code, so the host is tied to that code and not to
        /// stableId.
        /// </summary>
        internal static DesktopRole BoundStore(string publicCode, string stableId, string origin, string zone)
        {
            string code = NormalizeCode(publicCode);
            if (string.IsNullOrWhiteSpace(stableId) || stableId.Length > 100)
                throw new InvalidDataException("Identitas toko dari layanan akun belum lengkap.");
            return new DesktopRole { StoreCode = code, StoreId = stableId, Entry = CheckOrigin(origin, code, zone) };
        }
        /// <summary>
        /// A saved role file always wins, and its read or validation errors propagate. Null is
        /// returned only when there is no role file, no kc-kasir.sqlite database and selfTest is
        /// false.
        /// </summary>
        internal static DesktopRole Existing(string dataDir, bool selfTest)
        {
            string saved = Path.Combine(dataDir, SettingsFile);
            if (File.Exists(saved))
            {
                return FromSaved(File.ReadAllText(saved), Zone());
            }
            if (selfTest || File.Exists(Path.Combine(dataDir, "kc-kasir.sqlite")))
            {
                return new DesktopRole();
            }
            return null;
        }
        /// <summary>
        /// Writes to a uniquely named temporary file in the same directory, then swaps it over the
        /// target with File.Replace, or File.Move when no target exists, so an interrupted write
        /// leaves the previous role file intact. If the write or swap fails, the finally block
        /// deletes the leftover temporary file. For a secondary role only the scheme and host of
        /// Entry are stored, which is the bare origin form CheckOrigin requires when FromSaved
        /// reloads it.
        /// </summary>
        internal void Save(string dataDir)
        {
            string target = Path.Combine(dataDir, SettingsFile);
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                JsonFile.Write(temporary, new
                {
                    role = Secondary ? "secondary" : "primary",
                    storeCode = StoreCode,
                    storeId = StoreId,
                    origin = Secondary ? Entry.GetLeftPart(UriPartial.Authority) : null
                });
                if (File.Exists(target)) File.Replace(temporary, target, null);
                else File.Move(temporary, target);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// The code is validated before any network call, and because NormalizeCode limits it to
        /// letters, digits and a hyphen, it can go into the query string directly. The account
        /// service URL, configured or default, must be a bare HTTPS origin.
        /// </summary>
        internal static async Task<DesktopRole> Resolve(string input, CancellationToken token)
        {
            string code = NormalizeCode(input);
            Dictionary<string, object> values = Configuration();
            Uri service;
            if (!Uri.TryCreate(Value(values, "cloudUrl") ?? "https://akun.solderel.my.id", UriKind.Absolute, out service) ||
                service.Scheme != Uri.UriSchemeHttps || !service.IsDefaultPort ||
                service.PathAndQuery != "/" || service.Fragment.Length != 0 || service.UserInfo.Length != 0)
                throw new InvalidDataException("Alamat layanan akun belum dikonfigurasi dengan benar.");
            // Redirects are not followed, so a 3xx reply is not a success status and ends in the
            // generic failure message instead of being followed to another host.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (HttpClient client = new HttpClient(handler))
            {
                // A 12-second timeout and an 8192-byte buffer cap bound the lookup. A late or
                // oversized response throws an exception other than InvalidDataException, which
                // Choose reports as the service being unreachable.
                client.Timeout = TimeSpan.FromSeconds(12);
                client.MaxResponseContentBufferSize = 8192;
                using (HttpResponseMessage response = await client.GetAsync(new Uri(service, "/api/cloud/stores/resolve?code=" + code), token))
                {
                    // A 404 is reported separately from other failing statuses; both throw
                    // InvalidDataException, so Choose shows their text to the user.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        throw new InvalidDataException("Kode toko belum terdaftar atau koneksi PC utama belum diaktifkan.");
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidDataException("Layanan akun belum dapat mencari toko. Coba kembali.");
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Dictionary<string, object> found = serializer.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                    // The reply must echo the same normalized code. Its storeId and origin then
                    // pass through BoundStore, using the zone from the same configuration
                    // snapshot.
                    if (found == null || Value(found, "code") != code)
                        throw new InvalidDataException("Kode toko dari layanan akun berbeda.");
                    return BoundStore(code, Value(found, "storeId"), Value(found, "origin"), Value(values, "storeZone") ?? "solderel.my.id");
                }
            }
        }
        /// <summary>
        /// Returns the chosen role, or null when the dialog is closed without a successful choice.
        /// Primary needs no network, while secondary awaits Resolve; closing the form cancels the
        /// token so that a late result or error is ignored.
        /// </summary>
        internal static DesktopRole Choose(Form owner)
        {
            DesktopRole result = null;
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            using (Form dialog = new Form
            {
                Text = "Siapkan KC Kasir", Icon = owner.Icon, Font = owner.Font, AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new Size(450, 338), FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent
            })
            {
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
                    FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
                var title = new Label { Text = "Bagaimana PC ini digunakan?", Font = new Font(owner.Font, FontStyle.Bold), AutoSize = true };
                var primary = new RadioButton { Text = "PC utama — simpan data toko di PC ini", Checked = true, AutoSize = true };
                var secondary = new RadioButton { Text = "PC kedua — gunakan data dari PC utama", AutoSize = true };
                var label = new Label { Text = "Kode toko dari Akun & langganan di PC utama", AutoSize = true, UseMnemonic = false };
                var code = new TextBox { Width = 396, MaxLength = 15,
                    CharacterCasing = CharacterCasing.Upper, Enabled = false };
                var feedback = new Label { Width = 396, Height = 54, ForeColor = Color.Firebrick };
                var next = new Button { AutoSize = true, Text = "Lanjutkan", Padding = new Padding(12, 4, 12, 4) };
                flow.Controls.AddRange(new Control[] { title, primary, secondary, label, code, feedback, next });
                dialog.Controls.Add(flow);
                dialog.AcceptButton = next;
                // Handling only the secondary button is enough, because the two radio buttons
                // share the flow panel and toggle each other.
                secondary.CheckedChanged += delegate { code.Enabled = secondary.Checked; feedback.Text = ""; if (code.Enabled) code.Focus(); };
                next.Click += async delegate
                {
                    // All inputs stay disabled while the choice is processed, so a second click,
                    // or Enter through AcceptButton, cannot start another lookup while one is
                    // pending.
                    primary.Enabled = secondary.Enabled = code.Enabled = next.Enabled = false;
                    try
                    {
                        if (secondary.Checked) feedback.Text = "Mencari toko…";
                        DesktopRole selected = secondary.Checked ?
                            await Resolve(code.Text, cancel.Token) : new DesktopRole();
                        // The await can finish after the dialog was closed. The disposed and
                        // cancellation checks keep a stale result from being assigned, and keep
                        // DialogResult from being set on a closed form.
                        if (!dialog.IsDisposed && !cancel.IsCancellationRequested)
                        {
                            result = selected; dialog.DialogResult = DialogResult.OK;
                        }
                    }
                    catch (Exception error)
                    {
                        if (!dialog.IsDisposed && !cancel.IsCancellationRequested)
                        {
                            // Only InvalidDataException messages are shown as they are; timeouts
                            // and network failures get a generic connectivity message. The
                            // controls are then re-enabled, with the code box following the
                            // current radio choice.
                            feedback.Text = error is InvalidDataException ? error.Message :
                                "Layanan akun belum dapat dijangkau. Periksa internet lalu coba kembali.";
                            primary.Enabled = secondary.Enabled = next.Enabled = true;
                            code.Enabled = secondary.Checked; code.Focus();
                        }
                    }
                };
                // Cancelling on close lets a pending lookup stop early, and it marks any later
                // completion as stale for the checks in the click handler.
                dialog.FormClosed += delegate { cancel.Cancel(); };
                dialog.ShowDialog(owner);
                return result;
            }
        }
    }

    // Existing data directories remain compatible: a database without a role
    // marker behaves as the primary device.
}
