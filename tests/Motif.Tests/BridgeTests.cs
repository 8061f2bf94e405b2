using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

// RevitSession and the per-user store are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Motif.Tests
{
    /// <summary>
    /// Its helpers are internal and static so that MaterialTests reaches them through using static.
    /// </summary>
    public class BridgeTests
    {
        /// <summary>Starts the Revit stand-in and joins the bridge as MotifWindow does.</summary>
        internal static HostBridge Bridge(string project, Action closeDialog = null)
        {
            RevitSession.Start(project);
            // The close callback defaults to doing nothing, so tests that never send dialog.close
            // need not pass one.
            return new HostBridge(RevitQueue.Create(), closeDialog ?? (() => { }));
        }

        /// <summary>One message in, the reply out; the Revit stand-in runs queued work at once.</summary>
        internal static string Handle(HostBridge bridge, string json)
        {
            // Passes on null when the bridge sends no reply, which the first test relies on.
            return bridge.HandleAsync(json).GetAwaiter().GetResult();
        }

        internal static JObject Send(HostBridge bridge, string op, object args = null)
        {
            // Every message carries id 7, and args becomes JSON null when none is given;
            // JToken.FromObject turns new { key = "a" } into {"key":"a"}.
            var message = new JObject { ["id"] = 7, ["op"] = op, ["args"] = args == null ? null : JToken.FromObject(args) };
            JObject reply = JObject.Parse(Handle(bridge, message.ToString()));
            // A reply must echo the request's id, so each Send also checks the pairing.
            Assert.Equal(7, (int)reply["id"]);
            return reply;
        }

        internal static string ErrorCode(JObject reply)
        {
            // Checking ok first makes a success reply fail here with a clear assert instead of on
            // a null error token.
            Assert.False((bool)reply["ok"]);
            return (string)reply["error"]["code"];
        }

        [Fact]
        public void RepliesOnlyToNumericIdsAndRejectsBadMessages()
        {
            HostBridge bridge = Bridge(null);
            // An id sent as the string "1" gets no reply at all, not an error reply; with no id
            // even dialog.close goes unanswered, and text that is not JSON is dropped.
            Assert.Null(Handle(bridge, "{\"id\":\"1\",\"op\":\"store.get\"}"));
            Assert.Null(Handle(bridge, "{\"op\":\"dialog.close\"}"));
            Assert.Null(Handle(bridge, "{not json"));

            // Args given as an array instead of an object are bad_args, while an op name nobody
            // handles is unknown_op.
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "store.get", new[] { 1 })));
            Assert.Equal("unknown_op", ErrorCode(Send(bridge, "no.such.op")));
            // A fractional id is still numeric: 2.5 is answered and echoed as 2.5, and explicit
            // null args are accepted.
            JObject reply = JObject.Parse(Handle(bridge, "{\"id\":2.5,\"op\":\"dialog.close\",\"args\":null}"));
            Assert.True((bool)reply["ok"]);
            Assert.Equal(2.5, (double)reply["id"]);
        }

        [Fact]
        public void StoreKeepsValuesPerKeyAndRefusesBadOnes()
        {
            HostBridge bridge = Bridge(null);
            // The non-ASCII letter checks that values round-trip through the store unchanged.
            Assert.True((bool)Send(bridge, "store.set", new { key = "test_key", value = "ä value" })["ok"]);
            Assert.Equal("ä value", (string)Send(bridge, "store.get", new { key = "test_key" })["result"]["value"]);

            // A store.json that is held open elsewhere fails the set instead of being written back empty.
            using (new FileStream(HostSettings.StorePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal("failed", ErrorCode(Send(bridge, "store.set", new { key = "test_other", value = "x" })));
            }
            // The earlier value is still there, so the refused set neither cleared nor rewrote the
            // store.
            Assert.Equal("ä value", (string)Send(bridge, "store.get", new { key = "test_key" })["result"]["value"]);

            Send(bridge, "store.set", new { key = "test_key", value = (string)null });
            // After setting null, get answers with a JSON null value instead of the old string.
            Assert.Equal(JTokenType.Null, Send(bridge, "store.get", new { key = "test_key" })["result"]["value"].Type);

            // Bad-Key is forbidden though test_key passes, so keys are limited in their
            // characters.
            Assert.Equal("forbidden", ErrorCode(Send(bridge, "store.set", new { key = "Bad-Key", value = "x" })));
            // A string of the right type but 65537 characters long is forbidden, a refusal on size
            // rather than bad_args; a number, of the wrong type, is bad_args.
            Assert.Equal("forbidden", ErrorCode(Send(bridge, "store.set", new { key = "test_key", value = new string('x', 65537) })));
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "store.set", new { key = "test_key", value = 3 })));
        }

        [Fact]
        public void FilesGoOnlyInAndOutOfTheTempFolder()
        {
            HostBridge bridge = Bridge(null);
            // Four base64 characters without padding carry three bytes, which is why the read
            // reports size 3.
            JObject written = Send(bridge, "file.write", new { name = "test-file.bin", base64 = "AAEC" });
            string path = (string)written["result"]["path"];
            // The file lands directly in TempDirectory, whatever name was asked for.
            Assert.Equal(HostSettings.TempDirectory, Path.GetDirectoryName(path));
            JObject read = Send(bridge, "file.read", new { path });
            Assert.Equal("AAEC", (string)read["result"]["base64"]);
            Assert.Equal(3, (int)read["result"]["size"]);

            Assert.Equal("forbidden", ErrorCode(Send(bridge, "file.write", new { name = "../escape.bin", base64 = "AAEC" })));
            Assert.Equal("bad_args", ErrorCode(Send(bridge, "file.write", new { name = "test-file.bin", base64 = "not base64!" })));
            // This path starts with TempDirectory but resolves to its parent, so the check must
            // work on the resolved path, not the text.
            Assert.Equal("forbidden", ErrorCode(Send(bridge, "file.read", new { path = Path.Combine(HostSettings.TempDirectory, "..", "outside.bin") })));
            // A sibling folder whose name merely begins with the temp folder's name is refused
            // too, which a plain prefix match would let through.
            Assert.Equal("forbidden", ErrorCode(Send(bridge, "file.read", new { path = HostSettings.TempDirectory + "2" + Path.DirectorySeparatorChar + "x" })));
            // A missing file inside the folder gives not_found, keeping missing apart from
            // forbidden.
            Assert.Equal("not_found", ErrorCode(Send(bridge, "file.read", new { path = Path.Combine(HostSettings.TempDirectory, "missing.bin") })));
        }

        [Fact]
        public void UrlOpenRefusesAllButHttps()
        {
            HostBridge bridge = Bridge(null);
            Assert.Equal("forbidden", ErrorCode(Send(bridge, "url.open", new { url = "http://example.com/" })));
            Assert.Equal("forbidden", ErrorCode(Send(bridge, "url.open", new { url = "file:///etc/passwd" })));
        }

        [Fact]
        public void DialogCloseHidesThePanel()
        {
            int closed = 0;
            // The callback given to Bridge is what dialog.close calls; the counter shows it ran
            // once for one message.
            HostBridge bridge = Bridge(null, () => closed++);
            Assert.True((bool)Send(bridge, "dialog.close")["ok"]);
            Assert.Equal(1, closed);
        }

        [Fact]
        public void EnvDescribesRevitAndTheOpenProject()
        {
            JObject env = (JObject)Send(Bridge("Tower"), "env.get")["result"];
            Assert.Equal(1, (int)env["host_version"]);
            Assert.Equal("1.0.0", (string)env["plugin_version"]);
            Assert.Contains("revit.fillpattern.upsert", env["ops"].Values<string>());
            Assert.Equal("Tower", (string)env["document"]["title"]);
            // RevitSession.Start always opens a metric project, which env.get reports as mm.
            Assert.Equal("mm", (string)env["document"]["units"]);

            // With no project open, env.get still succeeds but document is JSON null.
            Assert.Equal(JTokenType.Null, Send(Bridge(null), "env.get")["result"]["document"].Type);
        }

        [Fact]
        public void MaterialsListNeedsAnOpenProject()
        {
            HostBridge bridge = Bridge("Listed");
            // RevitSession.Current was just set by the Bridge call above, so this is the Listed
            // project.
            Document document = RevitSession.Current.ActiveUIDocument.Document;
            using (var transaction = new Transaction(document, "material"))
            {
                transaction.Start();
                Material.Create(document, "Glass");
                transaction.Commit();
            }
            JToken listed = Send(bridge, "materials.list")["result"]["materials"].Single();
            Assert.Equal("Glass", (string)listed["name"]);
            // The listed id resolves back to the same element when wrapped in an ElementId.
            Assert.Equal("Glass", document.GetElement(new ElementId((int)listed["id"])).Name);

            // Bridge(null) closes the project, so the same op now fails with a message asking for
            // one.
            JObject reply = Send(Bridge(null), "materials.list");
            Assert.Equal("failed", ErrorCode(reply));
            Assert.Equal("Open a project in Revit first.", (string)reply["error"]["message"]);
        }

        [Fact]
        public void StaleTempFilesAreSwept()
        {
            // The folder may not exist yet when this test runs first.
            Directory.CreateDirectory(HostSettings.TempDirectory);
            string stale = Path.Combine(HostSettings.TempDirectory, "stale.bin");
            string fresh = Path.Combine(HostSettings.TempDirectory, "fresh.bin");
            File.WriteAllText(stale, "old");
            File.WriteAllText(fresh, "new");
            // Only the stale file is back-dated, by two days, so the sweep must tell the files
            // apart by age.
            File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));

            LocalOps.DeleteStaleTempFiles();

            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
        }

        [Fact]
        public void DevFlagSwitchesStartUrlAndOrigin()
        {
            Assert.Equal(HostSettings.ProductionUrl, HostSettings.StartUrl);
            // An https origin on the allowed host passes, while the same host over http is
            // refused.
            Assert.True(HostSettings.IsAllowedOrigin("https://motif.cysaro.com/sketchup/v1/"));
            Assert.False(HostSettings.IsAllowedOrigin("http://motif.cysaro.com/"));

            // Settings are read once per load, so the flag is read by a fresh application domain.
            string flag = Path.Combine(HostSettings.AssemblyDirectory, "dev.flag");
            File.WriteAllText(flag, "http://localhost:6123/anything\n");
            // The new domain reuses this domain's setup so it finds the same assemblies, and it
            // loads HostSettings afresh, reading the flag now present.
            AppDomain domain = AppDomain.CreateDomain("dev", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // ReadSettings runs inside the new domain and hands its results back through
                // domain data, since the two domains hold separate HostSettings.
                domain.DoCallBack(ReadSettings);
                Assert.Equal("http://localhost:6123/sketchup/v1/?app=motif", domain.GetData("url"));
                Assert.Equal(true, domain.GetData("allowed"));
            }
            finally
            {
                // Runs even after a failed assert, so the flag never stays behind to change the
                // settings of later loads.
                AppDomain.Unload(domain);
                File.Delete(flag);
            }
        }

        /// <summary>
        /// Static and without captured state, as DoCallBack runs it in the other domain.
        /// </summary>
        private static void ReadSettings()
        {
            AppDomain.CurrentDomain.SetData("url", HostSettings.StartUrl);
            AppDomain.CurrentDomain.SetData("allowed", HostSettings.IsAllowedOrigin("http://localhost:6123/page"));
        }
    }
}
