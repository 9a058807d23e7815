/*
 * Helpers shared across the program: reading fields from Firestore snapshots with defaults,
 * copying dictionary values onto an object's public writable properties by reflection, converting
 * Unix millisecond timestamps, computing percentage-or-point amounts, snapping prices to a step,
 * and sending a status line over HTTP. LoadDocumentObject and ParseData both go through
 * SetPropertyValue. The first logs a failing property and moves on to the next one, while the
 * second lets the exception reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Google.Cloud.Firestore;
using System.Threading.Tasks;

namespace fenteTo {
  class ClsUtil {
    /// <summary>
    /// Returns defval when the snapshot lacks the field; a field that is present is read by the
    /// snapshot as a string.
    /// </summary>
    internal static string FSGetString(DocumentSnapshot doc, string field, string defval = "") {
      if (doc.ContainsField(field))
        return doc.GetValue<string>(field);
      return defval;
    }
    internal static bool FSGetBoolean(DocumentSnapshot doc, string field, bool defval = false) {
      if (doc.ContainsField(field))
        return doc.GetValue<bool>(field);
      return defval;
    }
    /// <summary>
    /// Null or empty values are skipped unless incEmpty is true, so an existing entry for the field
    /// is left as it was.
    /// </summary>
    internal static void FSSetStringValue(Dictionary<string, object> obj, string field, string value, bool incEmpty) {
      if (string.IsNullOrEmpty(value) && !incEmpty)
        return;
      obj[field] = value;
    }
    // 將取回來的 DocumentSnapshop 內容轉到 obj
    public static void LoadDocumentObject(object obj, Dictionary<string, object> umap) {
      PropertyInfo[] props = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
      foreach (PropertyInfo pi in props) {
        if (!umap.ContainsKey(pi.Name) || !pi.CanWrite)
          continue;
        try {
          SetPropertyValue(obj, pi, umap[pi.Name]); // 排除無 setter()的項目
        } catch (Exception ee) {
          Global.AddInfo($"Failed set property {umap[pi.Name]} to {pi.Name}. Exception: {ee.Message}");
        }
      } // end of foreach()      
    }

    /// <summary>
    /// Enum properties take the member by name. A value that is not a matching name, or is not a
    /// string (which makes the cast null), falls back to the enum's zero value. Other types go
    /// through Convert.ChangeType, so a stored long can fill an int property.
    /// </summary>
    public static void SetPropertyValue(object obj, PropertyInfo pi, object value) {
      Type type = pi.PropertyType;
      if (type.IsEnum) {
        try {
          value = Enum.Parse(type, value as string);
        } catch {
          value = Enum.ToObject(type, 0);
        }
      } else {
        value = Convert.ChangeType(value, type);
      }
      pi.SetValue(obj, value);
    }
    /// <summary>
    /// The timestamp counts milliseconds since the Unix epoch, and the result has Kind Utc.
    /// </summary>
    internal static DateTime TimestampToDateTime(long timestamp) {
      DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
      return dateTime;
    }
    /// <summary>
    /// A Utc value converts directly; a Local or Unspecified value is treated as local time first.
    /// </summary>
    internal static long DateTimeToTimestamp(DateTime dt) {
      return new DateTimeOffset(dt).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// A trailing percent sign makes the text a ratio of price; otherwise the text is a fixed
    /// amount. For example, price 200 with "1.5%" gives 3.0, and "4" gives 4 whatever the price.
    /// </summary>
    public static decimal PctOrPt(decimal price, string ratio_or_point) {
      if (ratio_or_point.Last() == '%') {
        decimal ratio = decimal.Parse(ratio_or_point.Substring(0, ratio_or_point.Length - 1));
        return price * ratio / 100;
      }
      return decimal.Parse(ratio_or_point);
    }
    // 依按小數點後 n 位置為單位做四捨五入
    public static decimal PctOrPtR(decimal price, string ratio_or_point) {
      decimal seed = 1.0m;
      decimal pct = PctOrPt(price, ratio_or_point);
      return Math.Round(pct / seed) * seed;
    }

    /// <summary>
    /// Snaps d to a multiple of minPoint. With d 123.46 and minPoint 0.05, the division gives
    /// 2469.2, which rounds to 2469 and yields 123.45; Ceiling gives 123.50 and Floor 123.45. A
    /// zero minPoint throws DivideByZeroException.
    /// </summary>
    public static decimal Round(decimal d, decimal minPoint) {
      return Math.Round(d / minPoint) * minPoint;
    }
    public static decimal Ceiling(decimal d, decimal minPoint) {
      return Math.Ceiling(d / minPoint) * minPoint;
    }
    public static decimal Floor(decimal d, decimal minPoint) {
      return Math.Floor(d / minPoint) * minPoint;
    }

    // 將 Dictionary 內容轉到 POJO
    internal static void ParseData(object obj, Dictionary<string, object> stmap) {
      PropertyInfo[] props = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
      foreach (PropertyInfo prop in props) {
        if (!stmap.ContainsKey(prop.Name) || !prop.CanWrite)
          continue;
        SetPropertyValue(obj, prop, stmap[prop.Name]);
      }
    }
    /// <summary>
    /// The message is prefixed with the packer and server ids and URL-escaped into the query
    /// string. The response status is only logged, and any exception is logged rather than thrown,
    /// so callers never fail on this call.
    /// </summary>
    public static async Task TeleString( string info ) {
      try {
        string url = $"https://script.google.com/macros/s/";
        url += $"YOUR_SCRIPT_ID/exec?say=";
        url += Uri.EscapeDataString($"[worker-{Global.auth.packerId}] {Global.auth.serverId} {info}");
        using (var client = new HttpClient()) {
          HttpResponseMessage result = await client.GetAsync(url);
          Global.AddInfo($"Send CyperBot: {result.StatusCode}");
        }
      } catch (Exception ex) {
        Global.AddInfo("TeleString failed. Exception: " + ex.Message);
      }
    }
  } //	end of ClsUtil
}
