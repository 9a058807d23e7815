/*
 * Runs the packer's main loop and its messaging. loopForever waits, marks the system ready, stores
 * the time and announces each worker as running, then idles while forcing a garbage collection
 * about every 67 seconds. Outgoing messages go to the server topic as a command word plus JSON
 * through one lazily built publisher, while quote packages go to a per-worker file. RunCommand
 * handles incoming channel text and drops all of it until systemReady is set.
 */
using Google.Api.Gax.ResourceNames;
using Google.Cloud.PubSub.V1;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace fenteTo
{
	public class ClsMonitor
	{
		async public Task loopForever()
		{
			// RunCommand drops commands that arrive during this 15-second wait, because
			// systemReady is only set below.
			await Task.Delay(15_000);
            Global.AddInfo("-----------------------------------------------");
            Global.AddInfo($"fenteTo-{Global.auth.packerId} is ready. Press Ctrl-C to break.");
			Global.AddInfo("version: " + Global.GetVersion());
            Global.AddInfo("-----------------------------------------------");

            Global.systemReady = true;

			await Global.workGroup.StoreTime();
            await SendAllRunning();

            int count = 0;
			
			while (true)
			{
				// count cycles through 1 to 66 and then 0, so the GC call runs on every 67th pass
				// of roughly 1003 ms.
				count = (count + 1)%67;
				if (count == 0)
				{
					DisplayMemoryUsage();
				}

				await Task.Delay(1003);
			}
        }
        private void DisplayMemoryUsage()
		{
			GC.Collect();
        }
        PublisherClient _publisher = null;
        public async Task SendString(string msg)
        {
            var projectId = Global.projectId;

            TopicName topicName = TopicName.FromProjectTopic(projectId, Global.topicServer);

            // Built on the first send and reused afterwards, so the topic is fixed by
            // Global.topicServer at that first call.
            if (_publisher == null)
                _publisher = await new PublisherClientBuilder { TopicName = topicName, EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction }.BuildAsync();

            await _publisher.PublishAsync(msg);
        }
        public async Task Send<T>(string cmd, T data)
        {
			_lastSend = DateTime.Now;

            var msg = JsonConvert.SerializeObject(data);
            await SendString(cmd + " " + msg);
		}

		public async Task SendAllRunning()
		{
			foreach (var stg in Global.workGroup)
			{
				await SendStatus(stg, "notify", "running");
			}
		}

		public async Task SendQuoteToDisk<T>(StgBase stg, T data)
		{
			// FileMode.Create truncates the file, so each worker's file holds only its latest
			// quote package as one JSON line.
			var qfile = $"Quotes/Worker-{stg.編號}.quote";
			var msg = JsonConvert.SerializeObject(data);

			if (!System.IO.Directory.Exists("Quotes"))
				System.IO.Directory.CreateDirectory("Quotes");

			var createMode = System.IO.FileMode.Create;
           
            using (System.IO.FileStream stream = new System.IO.FileStream(qfile, createMode, System.IO.FileAccess.Write))
			{
                using (var sw = new System.IO.StreamWriter(stream))
				{
                    await sw.WriteLineAsync(msg);
				}
			}
		}

        public async Task SendStatus(StgBase stg, string action, string status)
		{
            var pkg = new ClsPackage
			{
				id = stg.編號.ToString(),
				server = Global.auth.serverId,
				action = action,
				status = status,
				timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")
			};

			await Send<ClsPackage>("worker", pkg);
		}

		/// <summary>
		/// Writes to disk through SendQuoteToDisk rather than publishing; capital and qe are filled
		/// only here.
		/// </summary>
		public async Task SendQuote(StgBase stg, QuoteEntry qe)
		{
            var pkg = new ClsPackage
			{
				id = stg.編號.ToString(),
				server = Global.auth.serverId,
				action = "quote",
				status = "running",
				capital = stg.資金淨值,
				qe = qe,
				timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")
			};

			await SendQuoteToDisk<ClsPackage>(stg, pkg);
		}


		public async Task SendMessage(string info)
		{
			await SendString($"msg [packer-{Global.auth.packerId}] " + 
				$"{Global.auth.serverId} {info}");
		}

		public async Task SendMessage(StgBase stg, string info)
		{
			await SendString($"msg [worker-{stg.編號}] " + 
				$"{Global.auth.serverId} {info}");
		}

		private DateTime _lastSend;

		public async Task RunCommand(string cmdline)
		{
            try
            {
                if (!Global.systemReady)
                {
                    Global.AddInfo("Drop " + cmdline);
                    return;
                }

                // E.g. "stop packer-P1%S2" splits into "stop" and "packer-P1%S2"; stop or query
                // with no argument makes cmd[1] throw, which the catch below logs.
                var cmd = cmdline.Split(' ', 2);
                switch (cmd[0])
                {
                    case "stop":
                        await CmdStop(cmd[1]);
                        break;

                    case "query":
                        await CmdQuery(cmd[1]);
                        break;

                    case "start":
                    // Accepted and ignored.
                    case "logReq":
                        break;

                    default:
                        Global.AddInfo("Unknown command: " + cmdline);
                        break;
                }
                return;
            }
            catch (Exception ex)
            {
                Global.AddInfo("RunCommand " + cmdline + " failed. Exception: " + ex.Message);
            }
        }

        private async Task CmdStop(string wstr)
        {
            wstr = wstr.Trim();
            if (!wstr.StartsWith("packer-")) return;

            // Strips the 7-character "packer-" prefix; e.g. "packer-P1%S2" gives P1 and S2, and
            // both must equal this process's ids or the command is ignored.
            var parts = wstr.Substring(7).Split('%');
            if (parts.Length != 2) return;

            var packerId = parts[0];
            var serverId = parts[1];

            if (packerId != Global.auth.packerId || serverId != Global.auth.serverId)
                return;

            Global.AddInfo("Receive stop command.");

            Program.ProgramExit(0);
            await Task.Delay(0);
        }

        private async Task CmdQuery(string param)
		{
			// Only "worker" and "all" trigger a reply; any other parameter is ignored.
			if (param == "worker" || param == "all")
			{
				await SendAllRunning();
			}
		}
	}
}
