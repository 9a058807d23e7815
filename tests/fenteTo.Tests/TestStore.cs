/*
 * Gives each test its own document folder and resets the shared Global state. The assembly
 * attribute runs tests one at a time because all of them share Global and the environment
 * variables. Put and PutWorker write one indented JSON file per document, and Read reads back
 * through Global.firestore. Dispose clears the globals again and deletes the folder.
 */
using System.Text;
using fenteTo;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fenteTo.Tests
{
    /// <summary>
    /// A fresh Firestore stand-in folder for one test, seeded as a user seeds it: one JSON file a
    /// document. The program's singletons are reset so each test loads the group anew.
    /// </summary>
    public sealed class TestStore : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "fenteTo-test-" + Guid.NewGuid().ToString("N"));

        public TestStore(int keepDays = 30)
        {
            // FIRESTORE_STANDIN_DIR names this test's folder. Initialize runs last, after the
            // variable and the seed documents are in place.
            Environment.SetEnvironmentVariable("FIRESTORE_STANDIN_DIR", Root);
            // The group, the readiness flag and the symbol list are cleared, so each test starts
            // with no loaded strategies.
            Global.workGroup.items.Clear();
            Global.systemReady = false;
            Global.quoteSymbols = null;
            Put("Config", "Setting", new
            {
                unitSize = new { BTC = 0.001, ETH = 0.01, BNB = 0.1, DOGE = 100, XRP = 10, ADA = 10, SOL = 0.1 },
                leverage = 10,
                keepDays,
            });
            Put("Account", "acc1", new Dictionary<string, object>
            {
                ["email"] = "trader@example.com",
                ["APIKey"] = "standinApiKey0001abcdef",
                ["Secret"] = "standinSecret0001abcdef",
                ["Broker"] = "binance",
                ["BaseCoin"] = "USDT",
            });
            Global.firestore.Initialize();
        }

        public void Put(string collection, string id, object doc)
        {
            Directory.CreateDirectory(Path.Combine(Root, collection));
            File.WriteAllText(Path.Combine(Root, collection, id + ".json"), JsonConvert.SerializeObject(doc, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>A StgPool document as LoadWorkerData reads it: stg holds 策略, Packer, Server and the parameters.</summary>
        public void PutWorker(int id, string strategy, Dictionary<string, object> stg, object[] items = null, object[] trades = null, string packer = "7")
        {
            // The fixed keys are set after copying, so they replace any same-named entries in stg.
            // The default packer 7 and server s1 match the LoadPackerData calls in the tests.
            var map = new Dictionary<string, object>(stg) { ["策略"] = strategy, ["Packer"] = packer, ["Server"] = "s1", ["編號"] = id };
            Put("StgPool", id.ToString(), new Dictionary<string, object>
            {
                ["account"] = "acc1",
                ["stg"] = map,
                ["items"] = items ?? Array.Empty<object>(),
                ["trades"] = trades ?? Array.Empty<object>(),
            });
        }

        /// <summary>
        /// Reads synchronously by blocking on the snapshot task.
        /// </summary>
        public Dictionary<string, object> Read(string collection, string id) =>
            Global.firestore.db.Collection(collection).Document(id).GetSnapshotAsync().Result.ToDictionary();

        public void Dispose()
        {
            // Global.workGroup is left as it is here, and the next constructor clears it. An
            // IOException while deleting leaves the folder behind.
            Global.systemReady = false;
            Global.quoteSymbols = null;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
