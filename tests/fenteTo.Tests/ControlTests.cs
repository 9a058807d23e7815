using fenteTo;
using Xunit;

namespace fenteTo.Tests
{
    public class ControlTests
    {
        [Fact]
        public async Task Query_after_ready_reports_every_worker_running_on_serverQ()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            store.PutWorker(1, "BDS", new Dictionary<string, object>());
            store.PutWorker(2, "JustTrade", new Dictionary<string, object>());
            await Global.firestore.LoadPackerData("7", "s1");
            Global.systemReady = true;

            await Global.monitor.RunCommand("query worker");

            Assert.True(await StandIns.WaitFor(() => standIns.ServerQ.Count == 2));
            Assert.All(standIns.ServerQ, m => Assert.Matches("^worker \\{.*\"action\":\"notify\",\"status\":\"running\"", m));
            // Each message is "worker " followed by JSON, so Substring(7) drops those seven
            // characters before parsing. The ids are sorted because the two replies may arrive in
            // either order.
            Assert.Equal(new[] { "1", "2" }, standIns.ServerQ.Select(m => Newtonsoft.Json.Linq.JObject.Parse(m.Substring(7))["id"].ToString()).OrderBy(x => x));
        }

        [Fact]
        public async Task Commands_before_ready_and_commands_for_others_send_nothing()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            store.PutWorker(1, "BDS", new Dictionary<string, object>());
            await Global.firestore.LoadPackerData("7", "s1");
            // Sets this program's packer and server, so packer-7%s1 would match, while packer-8%s1
            // and packer-7%s2 name another program.
            Global.auth.packerId = "7";
            Global.auth.serverId = "s1";

            await Global.monitor.RunCommand("query all");
            Global.systemReady = true;
            await Global.monitor.RunCommand("query x");
            await Global.monitor.RunCommand("stop packer-8%s1");
            await Global.monitor.RunCommand("stop packer-7%s2");
            await Global.monitor.RunCommand("query all");

            // Of the five commands, only the last query all, sent after systemReady, is expected
            // to reply. The extra half second gives a stray second reply time to arrive before
            // Assert.Single.
            Assert.True(await StandIns.WaitFor(() => standIns.ServerQ.Count == 1));
            await Task.Delay(500);
            Assert.Single(standIns.ServerQ);
        }
    }
}
