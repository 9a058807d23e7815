/*
 * Serves as the entry point: it expects a packer id and a server id, then loads configuration,
 * credentials and packer data, starts the work group, logs in and preloads data. After that it
 * listens on the channel and loops forever in the monitor. Ctrl-C and Global.Error both go through
 * ProgramExit, which logs out, sends a stop notice for each strategy and exits one second later.
 */
using log4net;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace fenteTo {
  public class Program {
    public static async Task Main(string[] args) {
      try {
        Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);
        if (args.Length != 2)
          Usage();
        Global.GetProjectId();
        Global.auth.GoogleCredential();
        // Ids must be set before LoadPackerData, which is called with them.
        Global.auth.SetIds(args[0], args[1]);
        Global.firestore.Initialize();
        await Global.firestore.LoadPackerData(Global.auth.packerId, Global.auth.serverId);
        Global.workGroup.Set啟動時間(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
        Global.workGroup.Start();
        Global.AddInfo("####################################");
        await Global.agent.DoLogin(Global.account);
        await Global.workGroup.PreData();

        await Global.channel.Listen();
        await Global.monitor.loopForever();
      } catch (Exception ex) {
        Console.WriteLine("Exception: " + ex.Message);
      }
    }
    private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e) {
      Global.AddInfo("Ctrl-C is pressed.");
      ProgramExit(0);
    }

    public static void ProgramExit(int code) {
      Global.agent.DoLogout().Wait();
      // Waits for every strategy's stop notice before logging the stop.
      var tasks = Global.workGroup.Select(stg => Global.monitor.SendStatus(stg, "notify", "stop")).ToArray();
      Task.WaitAll(tasks);
      Global.AddInfo("Stop Packer.");
      // Not awaited: the process ends from DelayExit after one second, and callers such as
      // Global.Error block in the meantime.
      _ = DelayExit(code);
    }

    public static async Task DelayExit(int code) {
      await Task.Delay(1000);
      Environment.Exit(code);
    }

    /// <summary>
    /// Exits with -1 before anything is loaded.
    /// </summary>
    private static void Usage() {
      Console.WriteLine("Usage:");
      Console.WriteLine("  " + Global.ExeName + ".exe packerId serverId");
      Environment.Exit(-1);
    }
  }
}
