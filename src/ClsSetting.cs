/*
 * Loads shared trading settings from a document and returns each supported coin's unit size, with
 * 1 as the fallback.
 */
using Google.Cloud.Firestore;
using System.Collections.Generic;
using System.Linq;

namespace fenteTo
{
    public class ClsUnitSize
	{
		public decimal BTC { get; set; }
		public decimal ETH { get; set; }
		public decimal BNB { get; set; }
		public decimal DOGE { get; set; }
		public decimal XRP { get; set; }
		public decimal ADA { get; set; }
		public decimal SOL { get; set; }
	}

	public class ClsSetting
	{
		public ClsUnitSize unitSize = new ClsUnitSize();

		public int leverage { get; set; }
		public int keepDays { get; set; }

		public void LoadDocument(DocumentSnapshot doc)
		{
            var dict = doc.ToDictionary();
            ClsUtil.LoadDocumentObject(this, dict);

            // A document without unitSize makes this indexer throw; a value that is present but
            // not a map leaves all unit sizes at zero.
            var subDict = dict["unitSize"] as Dictionary<string, object>;
			if (subDict != null)
                ClsUtil.LoadDocumentObject(this.unitSize, subDict);

        }

        public decimal GetUnit(string coin)
        {
			switch (coin)
			{
				case "BTC": return unitSize.BTC; 
				case "ETH": return unitSize.ETH; 
				case "BNB": return unitSize.BNB; 
				case "DOGE": return unitSize.DOGE;
				case "XRP": return unitSize.XRP; 
				case "ADA": return unitSize.ADA;
				case "SOL": return unitSize.SOL;
				// The ETHBTC pair and an empty coin use a unit of 1; any other unlisted coin logs
				// an error and also gets 1.
				case "ETHBTC": case "": return 1;
			}

			Global.Error($"Unsupported token {coin} in GetUnit.");
			return 1;
        }
    }
}
