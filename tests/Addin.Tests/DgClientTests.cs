/*
 * Runs DgClient against an ApiServer started for each test on a free loopback port, with one user
 * holding 3 credits, and a temporary folder that Dispose removes along with stopping the server.
 * The tests follow the client's order of use: sign in, refresh the account with Sync, run an
 * action or font job that polls to a result, save results to disk and acknowledge recovery. Credit
 * counts after each job show what the server charged or refunded. Failure tests check the DGError
 * fields for a wrong password, a signed-out run, a failed job, an unreachable server and a stalled
 * download. A last test round-trips a large JSON body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DesignGrabberDocker;
using DgServer;
using Xunit;

namespace Addin.Tests
{
    // DgClient against the API stand-in, started for each test on a free 127.0.0.1 port.
    public class DgClientTests : IDisposable
    {
        /// <summary>
        /// Upload bytes for the tests; the saved result and each saved layer are expected to equal
        /// them exactly.
        /// </summary>
        static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3 };

        readonly ApiServer server;
        readonly DgClient client;
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public DgClientTests()
        {
            // Each test instance gets its own server and port, so tests don't share accounts,
            // credits or acknowledgements.
            int port = FreePort();
            server = new ApiServer(port);
            server.AddUser("ann@example.com", "secret", 3);
            server.Start();
            client = new DgClient("http://127.0.0.1:" + port + "/");
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(dir, true);
        }

        static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port; stopping the listener frees
            // it for the server or, in the offline test, leaves nothing listening there.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Writes bytes to a file in the test's temporary folder and returns its path, since
        /// RunAction and GenerateFont take a file path.
        /// </summary>
        string FileOf(string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public async Task Login_signs_in_and_a_wrong_password_gives_the_server_message()
        {
            var e = await Assert.ThrowsAsync<DGError>(() => client.Login("ann@example.com", "wrong"));
            Assert.Equal("Wrong email or password.", e.Message);
            // The failed login leaves Token null, so a later call can't run with a half-set
            // session.
            Assert.Equal(401, e.Status);
            Assert.Null(client.Token);

            var account = await client.Login("ann@example.com", "secret");
            Assert.Equal("ann@example.com", account.Email);
            Assert.Equal("ann", account.Name);
            Assert.Equal(3, account.Credits);
            Assert.NotNull(client.Token);
        }

        [Fact]
        public async Task Sync_refreshes_the_account_of_the_token()
        {
            await client.Login("ann@example.com", "secret");
            client.Account = null;
            var account = await client.Sync();
            // Sync stores the account it returns on the client, replacing the null set just
            // before.
            Assert.Same(account, client.Account);
            Assert.Equal("ann@example.com", account.Email);
            Assert.Equal(3, account.Credits);

            // A token the server does not know fails Sync with status 401.
            client.Token = "unknown";
            var e = await Assert.ThrowsAsync<DGError>(() => client.Sync());
            Assert.Equal(401, e.Status);
        }

        [Fact]
        public async Task After_sign_out_a_run_is_refused()
        {
            await client.Login("ann@example.com", "secret");
            client.SignOut();
            Assert.Null(client.Account);
            // The signed-out client refuses with its own message; the remaining arguments are null
            // because the check happens before they matter.
            var e = await Assert.ThrowsAsync<DGError>(() => client.RunAction(FileOf("art.png", Png), "", null, null, null, null, null, null));
            Assert.Equal("Sign in before running an action.", e.Message);
        }

        [Fact]
        public async Task RunAction_polls_to_the_result_which_is_saved_with_its_layers_and_acknowledged()
        {
            await client.Login("ann@example.com", "secret");
            var said = new List<string>();
            // said.Add is the progress callback, collecting each status line the client reports
            // while uploading and polling.
            var run = await client.RunAction(FileOf("art.png", Png), "make it gold", null, null, null, "ai-designer-layers", null, said.Add);
            Assert.Contains("Uploading artwork…", said);
            Assert.Contains(said, s => s.StartsWith("Processing… "));

            // The out subfolder is not created by the test, so SaveResult has to create it before
            // writing.
            Assert.Equal(Png, File.ReadAllBytes(await client.SaveResult(run.Result, Path.Combine(dir, "out", "result.png"))));
            Assert.Equal(new[] { "Layer 1", "Layer 2" }, run.Layers.Select(l => l.Name));
            foreach (var layer in run.Layers)
                Assert.Equal(Png, File.ReadAllBytes(await client.SaveResult(layer.Image, Path.Combine(dir, layer.Name + ".png"))));
            await client.AckRecovery(run.RecoveryId);
            Assert.Contains(run.RecoveryId, server.Acknowledged);
            // One credit was charged for the run, taking the balance from 3 to 2.
            Assert.Equal(2, (await client.Sync()).Credits);
        }

        [Fact]
        public async Task A_failed_job_reports_its_refund()
        {
            await client.Login("ann@example.com", "secret");
            var e = await Assert.ThrowsAsync<DGError>(() =>
                client.RunAction(FileOf("art.png", new byte[] { 1, 2, 3 }), "", null, null, null, "upscale", null, null));
            Assert.Equal("The upload is not a PNG or JPEG image.", e.Message);
            Assert.True(e.Refunded);
            Assert.Equal(1, e.CreditsRefunded);
            // The refunded credit brings the balance back to the starting 3.
            Assert.Equal(3, (await client.Sync()).Credits);
        }

        [Fact]
        public async Task A_submit_that_cannot_connect_is_tried_three_times()
        {
            // Nothing listens on this fresh port, so every connection attempt fails.
            var offline = new DgClient("http://127.0.0.1:" + FreePort()) { Token = "any" };
            var said = new List<string>();
            var e = await Assert.ThrowsAsync<DGError>(() => offline.RunAction(FileOf("art.png", Png), "", null, null, null, null, null, said.Add));
            Assert.True(e.Connection);
            Assert.StartsWith("Could not reach http://127.0.0.1:", e.Message);
            // Three attempts give two retry messages, numbered 1/2 and 2/2, before the connection
            // error is thrown.
            Assert.Equal(new[] { "Connection dropped, retrying (1/2)…", "Connection dropped, retrying (2/2)…" },
                said.Where(s => s.StartsWith("Connection")));
        }

        [Fact]
        public async Task GenerateFont_downloads_the_font_with_its_name_and_charge()
        {
            await client.Login("ann@example.com", "secret");
            var font = await client.GenerateFont(FileOf("letters.png", Png), null);
            // The downloaded font must begin with these four bytes.
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, font.Bytes.Take(4));
            Assert.StartsWith("MixFont-", font.FontName);
            Assert.Equal(1, font.Charged);
            // The font job costs one credit, 3 down to 2.
            Assert.Equal(2, (await client.Sync()).Credits);
        }

        [Fact]
        public async Task SaveResult_decodes_a_data_url_and_bare_base64()
        {
            string b64 = Convert.ToBase64String(Png);
            Assert.Equal(Png, File.ReadAllBytes(await client.SaveResult("data:image/png;base64," + b64, Path.Combine(dir, "a.png"))));
            // Spaces around bare base64 must be trimmed before decoding.
            Assert.Equal(Png, File.ReadAllBytes(await client.SaveResult(" " + b64 + " ", Path.Combine(dir, "b.png"))));
        }

        [Fact]
        public void SaveResult_gives_up_on_a_download_that_stalls()
        {
            var stall = new TcpListener(IPAddress.Loopback, 0);
            stall.Start();
            try
            {
                // Headers and part of the body are sent, then nothing more.
                stall.AcceptTcpClientAsync().ContinueWith(t =>
                {
                    var stream = t.Result.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    // Content-Length promises 100 bytes but only 3 are sent, so the download can't
                    // complete and must time out.
                    var head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\nabc");
                    stream.Write(head, 0, head.Length);
                });
                var save = client.SaveResult("http://127.0.0.1:" + ((IPEndPoint)stall.LocalEndpoint).Port + "/r.png", Path.Combine(dir, "r.png"));
                // The task is not awaited; its wait handle is used to bound the wait at 90
                // seconds.
                Assert.True(((IAsyncResult)save).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(90)), "SaveResult still waiting");
                // A faulted Task wraps its error in an AggregateException, so the DGError is its
                // InnerException.
                Assert.IsType<DGError>(save.Exception.InnerException);
            }
            finally { stall.Stop(); }
        }

        [Fact]
        public void Json_reads_and_writes_a_body_over_two_megabytes()
        {
            // 3 × 1024 × 1024 = 3,145,728 characters, over two megabytes once written as JSON.
            string image = new string('A', 3 * 1024 * 1024);
            var doc = Json.Parse(Json.Write(new Dictionary<string, object> { { "imageBase64", image }, { "n", 2 } }));
            Assert.Equal(image, Json.Str(doc, "imageBase64"));
            Assert.Equal(2, Json.Int(doc, "n"));
            // Text that is not JSON makes Parse throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Json.Parse("<html>"));
        }
    }
}
