/*
 * Reads and writes this program's Firestore data. LoadPackerData drives startup: it finds the
 * StgPool workers assigned to the packer and server, loads Config/Setting, loads the account named
 * by the first worker, then builds a strategy per worker into Global.workGroup. The quote methods
 * round-trip a QuoteData document per hm, whose items list holds timestamped eth and btc prices,
 * trimmed to the newest KEEP_COUNT entries on write. StoreToDb merges a field map into a document
 * with retries.
 */
using Google.Cloud.Firestore;
using Google.Cloud.Firestore.V1;
using Google.Cloud.PubSub.V1;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace fenteTo
{
	public class ClsFirestore
	{
		public FirestoreDb db;

		/// <summary>
		/// Maximum number of quote items that UpdateQuoteDatabase writes back.
		/// </summary>
		const int KEEP_COUNT = 60;

		/// <summary>
		/// Needs Global.projectId set and credentials configured before it runs.
		/// </summary>
		public void Initialize()
		{
			db = FirestoreDb.Create(Global.projectId);
		}

		public static T Get<T>(Dictionary<string, object> dict, string key)
		{
			// Throws KeyNotFoundException when the key is absent; the invariant culture keeps
			// string-to-number conversion independent of the machine locale, e.g. "1.5" always
			// becomes 1.5.
			return (T) Convert.ChangeType(dict[key], typeof(T), CultureInfo.InvariantCulture);
		}

		public async Task<List<string>> GetWorkerIdList(string packerId, string serverId)
		{
            CollectionReference pool = db.Collection("StgPool");
            // Matches nested fields of each worker document's stg map; only the document ids are
            // returned, in query order.
            var query = pool.WhereEqualTo("stg.Packer", packerId)
                .WhereEqualTo("stg.Server", serverId);

            var doc = await query.GetSnapshotAsync();
            var lst = doc.Documents.Select(x => x.Id).ToList();

			return lst;
        }

		/// <summary>
		/// Step 1. 讀取
		/// </summary>
		public async Task LoadPackerData(string packerId, string serverId)
		{
			var lst = await GetWorkerIdList(packerId, serverId);
			if (lst.Count == 0)
			{
				Global.Error($"Cannot find packer {packerId}%{serverId}");
				return;
			}

			// Setting and account load before the workers, and only the first worker's account
			// field is read.
			await LoadSettingData();
			await LoadAccountData(lst[0]);

           // Loading worker
           foreach (var workerId in lst)
			{
				var stg = await LoadWorkerData(workerId);
                Global.workGroup.Add(stg);
			}

            // Only index 0 of workGroup is flagged First.
            Global.workGroup[0].First = true;
        }

        public async Task<StgBase> LoadWorkerData(string workerId)
		{
            var doc = await db.Collection("StgPool").Document(workerId).GetSnapshotAsync();
            if (!doc.Exists)
			{
				Global.Error($"Cannot find stgid {workerId} in DB StgPool.");
				return null;
			}

			// The stg map's 策略 value picks the strategy class through StgBase.CreateStrategy; a
			// missing map or key fails the Global.Assert checks.
			var stmap = doc.GetValue<Dictionary<string, object>>("stg");
			Global.Assert(stmap != null, $"Cannot find stg in DB StgPool");
			Global.Assert(stmap.ContainsKey("策略"), $"Cannot find stg/策略 in DB StgPool");

			var sname = stmap["策略"] as string;
			var stg = StgBase.CreateStrategy(sname);
			Global.Assert(stg != null, $"Cannot create stg '{sname}'");

            stg.LoadDocument(doc);

            return stg;
		}

		public async Task LoadSettingData()
		{
			var doc = await db.Collection("Config").Document("Setting").GetSnapshotAsync();
			if (!doc.Exists)
			{
				Global.Error($"Cannot find Setting in DB Config.");
			}
            var setting = Global.setting;
            setting.LoadDocument(doc);

            Global.AddInfo("Setting: ");
			Global.AddInfo($"  unitBTC: {setting.unitSize.BTC}");
			Global.AddInfo($"  unitETH: {setting.unitSize.ETH}");
			Global.AddInfo($"  unitBNB: {setting.unitSize.BNB}");
			Global.AddInfo($"  unitDOGE: {setting.unitSize.DOGE}");
			Global.AddInfo($"  unitXRP: {setting.unitSize.XRP}");
			Global.AddInfo($"  unitADA: {setting.unitSize.ADA}");
			Global.AddInfo($"  unitSOL: {setting.unitSize.SOL}");
			Global.AddInfo($"  leverage: {setting.leverage}");
			Global.AddInfo($"  keepDays: {setting.keepDays}");
		}

		public async Task LoadAccountData(string workerId)
		{
			var doc = await db.Collection("StgPool").Document(workerId).GetSnapshotAsync();
			// The worker document's account field is the id of a document in the Account
			// collection.
			var account = ClsUtil.FSGetString(doc, "account");

			doc = await db.Collection("Account").Document(account).GetSnapshotAsync();

			if (!doc.Exists)
			{
				Global.Error($"Cannot find account " + account + " in Account.");
			}
            var acc = Global.account;
            acc.LoadDocument(doc);

			// E.g. a 64-character key logs as its first 6 characters, ten asterisks and its last
			// 6; keys shorter than 12 log as empty, and the secret shows only as asterisks or
			// empty.
			var apikey = acc.APIKey.Length < 12 ? "" : acc.APIKey.Substring(0, 6) + "**********" + acc.APIKey.Substring(acc.APIKey.Length - 6);
			var secret = acc.Secret.Length < 12 ? "" : "**********";

			Global.AddInfo($"Account:");
			Global.AddInfo($"  Broker: " + acc.Broker);
			Global.AddInfo($"  APIKey: " + apikey);
			Global.AddInfo($"  Secret: " + secret);
			Global.AddInfo($"  BaseCoin: " + acc.BaseCoin);
			Global.AddInfo($"  email: " + acc.email);
			Global.AddInfo($"  會員: " + acc.會員);
		}

		public async Task<Dictionary<string, QuoteEntry>> LoadQuoteDataFromDb(int hm)
		{
            var dict = new Dictionary<string, QuoteEntry>();

            var doc = await db.Collection("QuoteData").Document(hm.ToString()).GetSnapshotAsync();
            // A missing document or items field yields an empty dictionary rather than an error.
            if (!doc.Exists || !doc.ContainsField("items"))
                return dict;

			if (doc.Exists)
			{ 
                var wmap = doc.ToDictionary();
                if (wmap.ContainsKey("items"))
				{
					var items = wmap["items"] as List<object>;
					// Each item is copied field by field into ClsQuoteData; eth becomes price and
					// btc becomes price2, with the timestamp read as UTC.
					foreach (Dictionary<string, object> qitem in items)
					{
						ClsQuoteData qx = new ClsQuoteData();
						QuoteEntry qe = new QuoteEntry();

						ClsUtil.ParseData(qx, qitem);

						qe.timestamp = qx.TimeStamp();
						qe.price = qx.eth;
						qe.price2 = qx.btc;

                        // Keyed by the raw timestamp string, so a repeated timestamp keeps the
                        // last item.
                        dict[qx.timestamp] = qe;
                    }
				}
			}

            await Task.Delay(0);
            return dict;
		}

        internal async Task UpdateQuoteDatabase(int hm, Dictionary<string, QuoteEntry> dict)
		{
			var keys = new List<string>(dict.Keys);
			// Keys sort as strings, which is chronological for the yyyy-MM-dd HH:mm:ss form; e.g.
			// 75 keys skip the oldest 15 and keep 60, while 40 keys skip none.
			keys.Sort();
			keys = keys.Skip(Math.Max(0, keys.Count - KEEP_COUNT)).ToList();
            
			var items = new List<object>();

			foreach (var key in keys)
			{
				var qe = dict[key];
				ClsQuoteData qx = new ClsQuoteData();

				qx.timestamp = qe.timestamp.ToString("yyyy-MM-dd HH:mm:ss");
				qx.eth = qe.price;
				qx.btc = qe.price2;

				items.Add(qx.getDbObject());
			}

			var data = new Dictionary<string, object>()
			{
				{ "items", items },
			};

			var db = Global.firestore.db;
			var doc = db.Collection("QuoteData").Document(hm.ToString());
			// Overwrite replaces the whole document, so items outside the kept window are dropped
			// from storage.
			await doc.SetAsync(data, SetOptions.Overwrite);

			// The dict must be non-empty: keys.Last() throws on an empty list, after the write has
			// already stored an empty items array.
			var qe2 = dict[keys.Last()];
			var msg = $"History data {hm} has been updated to {qe2.timestamp:yyyy-MM-dd HH:mm:ss}.";
			Global.AddInfo(msg);
		}

		internal async Task StoreToDb(DocumentReference doc, Dictionary<string, object> data, int maxRetry)
		{
			// E.g. maxRetry 3 allows three attempts one second apart, logging retry=2, 1, 0; after
			// the last failure it returns without throwing, and a maxRetry of 0 or less writes
			// nothing.
			while (maxRetry > 0)
			{
				try
				{
					// MergeAll updates only the given fields and keeps the document's other
					// fields.
					await doc.SetAsync(data, SetOptions.MergeAll);
					break;
				}
				catch (Exception ex)
				{
					maxRetry--;
					Global.AddInfo($"StoreDb failed (retry={maxRetry}). Exception: {ex.Message}.");

					await Task.Delay(1000);
				}
			}
		}
	}
}
