/*
 * Tests how the second PC's store role is resolved, saved, read back and checked. The Resolve
 * tests first write commercial-config.json beside the assembly with UseAccountService. They then
 * register a store through the account service's register endpoint, call DesktopRole.Resolve and
 * compare its code, id and entry address. The refusal theory points the config at one store's
 * relay, whose registered gateway is a loopback listener in the test, and Answer replies to the
 * lookup with a mismatched store. The other tests call FromSaved, CheckOrigin, OfficialDownload
 * and NormalizeCode directly, plus a Save and Existing round trip in a temporary folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RalnoTec.Tests
{
    // The second PC's rules. Resolve runs against the account-service stand-in on
    // https://akun.shop-portal.example (stubs/account-service/setup.sh must have run), with
    // commercial-config.json beside the test assembly as DesktopRole reads it.
    public class DesktopRoleTests
    {
        const string Account = "https://akun.shop-portal.example";
        /// <summary>
        /// All tests share this one file, so tests that rely on it rewrite it before use. The relay
        /// theory restores it in its finally so later tests see the plain account service again.
        /// </summary>
        static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "commercial-config.json");

        static void UseAccountService(string cloudUrl)
        {
            // storeZone fixes the zone that every expected store host and download host below ends
            // with; only the cloud URL varies between tests.
            File.WriteAllText(Config, "{\"cloudUrl\":\"" + cloudUrl + "\",\"storeZone\":\"shop-portal.example\"}");
        }

        static async Task Register(string code, int gatewayPort)
        {
            // Each store registers with its code, an id of "store-" plus the code, and a loopback
            // gateway on gatewayPort. EnsureSuccessStatusCode turns a refused registration into a
            // test failure before Resolve ever runs.
            using (var client = new HttpClient())
            using (var body = new StringContent("{\"code\":\"" + code + "\",\"storeId\":\"store-" + code +
                "\",\"gateway\":\"http://127.0.0.1:" + gatewayPort + "\"}", Encoding.UTF8, "application/json"))
            using (HttpResponseMessage answer = await client.PostAsync(Account + "/api/cloud/stores/register", body))
                answer.EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task ResolveBindsARegisteredStoreToItsRelayOrigin()
        {
            UseAccountService(Account);
            await Register("KC-7E5700000001", 9);
            // The code is passed with spaces and in lower case to show that Resolve normalizes it.
            // The store code comes back upper case, while the entry host uses the lower-case code
            // under the zone, followed by the desktop-client path.
            DesktopRole role = await DesktopRole.Resolve(" kc-7e5700000001 ", CancellationToken.None);
            Assert.Equal("KC-7E5700000001", role.StoreCode);
            Assert.Equal("store-KC-7E5700000001", role.StoreId);
            Assert.Equal("https://kc-7e5700000001.shop-portal.example/desktop-client/", role.Entry.AbsoluteUri);
        }

        [Fact]
        public async Task ResolveOfAnUnregisteredCodeSaysSo()
        {
            UseAccountService(Account);
            // This code is well formed, with twelve hex digits, but is never registered here, so
            // the refusal comes from the lookup and not from NormalizeCode.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => DesktopRole.Resolve("KC-000000000000", CancellationToken.None));
            Assert.Equal("Kode toko belum terdaftar atau koneksi PC utama belum diaktifkan.", error.Message);
        }

        // A wrong account service: the stand-in's relay for store KC-7E5700000002 forwards the
        // lookup to a listener of this test, which answers with the given reply.
        [Theory]
        [InlineData("{\"code\":\"KC-7E5700000004\",\"storeId\":\"s\",\"origin\":\"https://kc-7e5700000004.shop-portal.example\"}", "Kode toko dari layanan akun berbeda.")]
        [InlineData("{\"code\":\"KC-7E5700000003\",\"storeId\":\"s\",\"origin\":\"https://kc-7e5700000004.shop-portal.example\"}", "Alamat yang diterima tidak sesuai dengan identitas toko.")]
        public async Task ResolveRefusesAReplyForAnotherStore(string reply, string message)
        {
            // Port 0 lets the system pick a free port. It is read back from LocalEndpoint after
            // Start and registered as store 02's gateway.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                await Register("KC-7E5700000002", ((IPEndPoint)listener.LocalEndpoint).Port);
                // From here the cloud URL is store 02's relay origin, so Resolve's lookup travels
                // through that relay to this listener.
                UseAccountService("https://kc-7e5700000002.shop-portal.example");
                // Answer is started before Resolve but not awaited, so a reply is ready for the
                // lookup. It is awaited only after the assertion, which also surfaces any
                // assertion that failed inside it.
                Task answered = Answer(listener, reply);
                // Resolve asks for store 03. In the first case the reply's code is 04, so the code
                // check fails first even though the origin fits that code; in the second case the
                // code is 03 but the origin is store 04's host.
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => DesktopRole.Resolve("KC-7E5700000003", CancellationToken.None));
                Assert.Equal(message, error.Message);
                await answered;
            }
            finally
            {
                // Stopping the listener and restoring the config run even when an assertion
                // failed, so the relay URL never lingers for other tests.
                listener.Stop();
                UseAccountService(Account);
            }
        }

        /// <summary>
        /// Reads until the blank line that ends the HTTP headers, or until the peer closes and
        /// ReadAsync returns 0. It then checks the request line and writes a minimal HTTP/1.1
        /// response.
        /// </summary>
        static async Task Answer(TcpListener listener, string json)
        {
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            using (NetworkStream stream = client.GetStream())
            {
                var head = new StringBuilder();
                var buffer = new byte[4096];
                int read;
                // Contains checks all the text gathered so far, so a header end split across two
                // reads is still found.
                while (!head.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    head.Append(Encoding.ASCII.GetString(buffer, 0, read));
                // The trailing space pins the query to exactly the requested code, with nothing
                // appended before the HTTP version.
                Assert.StartsWith("GET /api/cloud/stores/resolve?code=KC-7E5700000003 ", head.ToString());
                byte[] body = Encoding.UTF8.GetBytes(json);
                // Content-Length counts the UTF-8 bytes of the body, not its characters.
                // Connection: close, together with disposing the client, ends the response.
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " +
                    body.Length + "\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(reply, 0, reply.Length);
                await stream.WriteAsync(body, 0, body.Length);
            }
        }

        [Fact]
        public void SavedSecondaryRoleReadsBackBoundToItsStore()
        {
            UseAccountService(Account);
            // A GUID keeps the folder unique per run, and the finally deletes it recursively.
            string folder = Path.Combine(Path.GetTempPath(), "kc-role-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The origin is given with a trailing slash and still accepted, while the entry
                // read back adds the desktop-client path.
                DesktopRole.BoundStore("KC-0A1B2C3D4E5F", "store-1", "https://kc-0a1b2c3d4e5f.shop-portal.example/", "shop-portal.example").Save(folder);
                DesktopRole saved = DesktopRole.Existing(folder, false);
                Assert.True(saved.Secondary);
                Assert.Equal("KC-0A1B2C3D4E5F", saved.StoreCode);
                Assert.Equal("store-1", saved.StoreId);
                Assert.Equal("https://kc-0a1b2c3d4e5f.shop-portal.example/desktop-client/", saved.Entry.AbsoluteUri);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Theory]
        [InlineData("{\"role\":\"tertiary\"}", "Pilihan peran PC tidak dapat dibaca.")]
        [InlineData("{\"role\":\"secondary\",\"storeCode\":\"KC-0A1B2C3D4E5F\",\"storeId\":\"\",\"origin\":\"https://kc-0a1b2c3d4e5f.shop-portal.example\"}", "Identitas toko dari layanan akun belum lengkap.")]
        [InlineData("{\"role\":\"secondary\",\"storeCode\":\"KC-0A1B2C3D4E5F\",\"storeId\":\"s\",\"origin\":\"https://kc-0a1b2c3d4e5f.other.example\"}", "Alamat yang diterima tidak sesuai dengan identitas toko.")]
        public void SavedRoleThatIsNotValidIsRefused(string contents, string message)
        {
            // Each case breaks one rule: an unknown role, an empty storeId, or an origin under
            // another zone. FromSaved takes the zone as an argument instead of reading it from the
            // config.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => DesktopRole.FromSaved(contents, "shop-portal.example")).Message);
        }

        [Theory]
        [InlineData("https://kc-0a1b2c3d4e5e.shop-portal.example")]
        [InlineData("http://kc-0a1b2c3d4e5f.shop-portal.example")]
        [InlineData("https://kc-0a1b2c3d4e5f.shop-portal.example:8443")]
        [InlineData("https://kc-0a1b2c3d4e5f.shop-portal.example/desktop-client/")]
        [InlineData("https://user@kc-0a1b2c3d4e5f.shop-portal.example")]
        public void OriginOtherThanTheStoresOwnHostIsRefused(string origin)
        {
            // Each origin differs from the store's own in one way: the last hex digit, http
            // instead of https, an explicit port, a path, or user info. Each is refused even
            // though everything else matches.
            Assert.Throws<InvalidDataException>(() => DesktopRole.CheckOrigin(origin, "KC-0A1B2C3D4E5F", "shop-portal.example"));
        }

        // OfficialDownload takes its host from the configured zone.
        [Theory]
        [InlineData("https://shop-portal.example/unduh/kc-kasir-stok", true)]
        [InlineData("https://shop-portal.example.other.example/unduh/kc-kasir-stok", false)]
        [InlineData("http://shop-portal.example/unduh/kc-kasir-desktop", false)]
        [InlineData("https://shop-portal.example/unduh/kc-kasir-desktop?v=2", false)]
        [InlineData("https://shop-portal.example/unduh/kc-kasir-tablet", false)]
        public void OfficialDownloadIsOnlyAListedFileOfTheZone(string address, bool official)
        {
            // OfficialDownload reads its zone from the config, so the config is written first.
            UseAccountService(Account);
            // Only the first address passes. A host that merely begins with the zone, plain http,
            // a query string and the tablet file name are each refused.
            Assert.Equal(official, DesktopRole.OfficialDownload(address));
        }

        [Theory]
        [InlineData(" kc-0a1b2c3d4e5f ", "KC-0A1B2C3D4E5F")]
        [InlineData(null, null)]
        [InlineData("KC-0A1B2C3D4E5", null)]
        [InlineData("KC-0A1B2C3D4E5G", null)]
        public void StoreCodeIsKcAndTwelveHexCharacters(string input, string normalized)
        {
            // Valid input is trimmed and upper-cased. Null, eleven hex digits and a non-hex G are
            // each refused with InvalidDataException rather than returned as null.
            if (normalized != null) Assert.Equal(normalized, DesktopRole.NormalizeCode(input));
            else Assert.Throws<InvalidDataException>(() => DesktopRole.NormalizeCode(input));
        }
    }
}
