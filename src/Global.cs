/*
 * Holds process-wide static state: fixed queue names and identifiers, one shared instance of each
 * service object, and the project id and work group. Its properties read the trade coins, unit
 * size and base coin from those objects on every access. AddInfo writes to the console and, once
 * Log is set, to log4net. Error logs the message, starts shutdown through Program.ProgramExit and
 * then blocks the calling thread forever, so code after a failed Assert never runs.
 */
using Binance.Net.Enums;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Text.Json;

namespace fenteTo {
  public class Global {
    public const bool KEEP_CHANNEL = false; // debug: not delete channel before subscribe

    public const string agentId = "srUqzcKq"; // 系統管理帳號的 accountId
    public const string topicServer = "serverQ";
    public const string topicClient = "clientQ";
    public static string[] quoteSymbols;
    public const string manualQuote = "MANUAL_QUOTE";

    public static string ExeName { get => Assembly.GetExecutingAssembly().GetName().Name; }


    public static readonly ClsAccount account = new ClsAccount();
    public static readonly ClsAgent agent = new ClsAgent();
    public static readonly ClsAuth auth = new ClsAuth();
    public static readonly ClsChannel channel = new ClsChannel();
    public static readonly ClsFirestore firestore = new ClsFirestore();
    public static readonly ClsMonitor monitor = new ClsMonitor();
    public static readonly ClsSetting setting = new ClsSetting();

    public static string projectId = "galroza-server";
    public static string subscriptionId = "";
    public static readonly StgGroup workGroup = new StgGroup();

    public static bool systemReady = false;
    public static TimeSpan restartTime = new TimeSpan(23, 35, 10); // 指定日夜盤交換換手時間

    public static ILog Log = null;

    /// <summary>
    /// Reads the credential JSON from the working directory. When project_id is absent, the
    /// built-in default stays in place. A missing file throws out of this method.
    /// </summary>
    public static void GetProjectId() {
      string path = "galroza-server.json";
      string jsonString = File.ReadAllText(path);
      JsonDocument jsonDocument = JsonDocument.Parse(jsonString);
      try {
        var root = jsonDocument.RootElement;
        if (root.TryGetProperty("project_id", out JsonElement projectIdElement)) {
          projectId = projectIdElement.GetString();
          AddInfo("Project ID: " + projectId);
        } else {
          AddInfo("Project ID not found.");
        }
      } finally {
        jsonDocument?.Dispose();
      }
    } // GetProjectId()

    /// <summary>
    /// Looks up the unit size for the current trade coin each time it is read.
    /// </summary>
    public static decimal unitSize2 {
      get {
        return setting.GetUnit(tradeCoin);
      }
    }
    public static string tradeCoin => workGroup.交易貨幣;
    public static string tradeCoin2 {
      get {
        return workGroup.第二貨幣;
      }
    }
    public static string baseCoin {
      get {
        // Only null falls back to USDT; an empty string is returned as it is.
        return account.BaseCoin != null ? account.BaseCoin : "USDT";
      }
    }
    public static bool premiumIndex { get => workGroup.PremiumIndex; }
    internal static string GetVersion() {
      var ver = typeof(Program).Assembly.GetName().Version;
      // The build number is taken as a day count from the base date above and printed as yy.MM.dd,
      // while the revision is padded to five digits, so revision 42 prints as 00042.
      var buildDt = new DateTime(2000, 1, 1).Add(new TimeSpan(TimeSpan.TicksPerDay * ver.Build));
      return string.Format("v{0:yy.MM.dd}.{1:00000}", buildDt, ver.Revision);
    }

    public static void AddInfo(string msg) {
      // The packer id is right-aligned in three columns, and the time is local.
      Console.WriteLine("[packer-{0,3}] {1:HH:mm:ss} {2}", auth.packerId, DateTime.Now, msg);
      if (Log != null)
        Log.Info(msg);
    }
    public static void Error(string fmt, params object[] args) {
      var message = string.Format(fmt, args);
      Console.WriteLine("Error: " + message);
      if (Log != null)
        Log.Info(message);
      Program.ProgramExit(-1);
      // The caller does not go on with the invalid value: it waits here for the delayed exit.
      Thread.Sleep(Timeout.Infinite);
    }
    internal static void Assert(bool flag, string msg) {
      if (!flag)
        Error(msg);
    }
    internal static void AssertToken(string token) {
      // Only these seven symbols pass; any other symbol goes through Error, which ends the
      // process.
      Assert(token == "BTC" || token == "ETH" || token == "BNB" || token == "XRP" || token == "ADA" || token == "SOL" || token == "DOGE", "Unknown token " + token);
    }
  } // class Global
} // namespace fenteTo
