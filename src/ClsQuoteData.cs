/*
 * Stored form of a quote: a timestamp string with eth and btc prices.
 */
using System;
using System.Collections.Generic;

namespace fenteTo
{
    public class ClsQuoteData
    {
        public string timestamp { get; set; }
        public decimal eth { get; set; }
        public decimal btc { get; set; }

        public DateTime TimeStamp()
        {
            //2025-03-17 04:27:49 
            var t = DateTime.Parse(timestamp + "Z").ToUniversalTime();
            return t;
        }

        internal object getDbObject()
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            var dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            return dict;
        }
    }
}
