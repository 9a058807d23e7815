/*
 * Holds an exchange account's credentials and settings, filled from a Firestore document; the
 * broker and base coin defaults set in the constructor stand unless the loaded document overwrites
 * them.
 */
using Google.Cloud.Firestore;
using System;
using System.Linq;

namespace fenteTo
{
	public class ClsAccount
	{
		public string 會員 { get; set; }
		public string email { get; set; }
		public string APIKey { get; set; }
		public string Secret { get; set; }
		public string Broker { get; set; }
		public string BaseCoin { get; set; }

		public ClsAccount()
		{
			Broker = "binance";
			BaseCoin = "USDT";
		}

		public void LoadDocument(DocumentSnapshot doc)
		{
			var dict = doc.ToDictionary();

			ClsUtil.LoadDocumentObject(this, dict);
		}

		public bool IsValid { get => !String.IsNullOrEmpty(email); }
    }
}
