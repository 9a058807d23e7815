/*
 * Sets up process identity and logging. GoogleCredential points the Google client libraries at a
 * credential file beside the executable, and SetIds records the ids, then sends log4net output to
 * a per-packer file.
 */
using System;
using System.Diagnostics;
using log4net;
using System.IO;
using System.Runtime.InteropServices;

namespace fenteTo
{
	public class ClsAuth
	{
		public string packerId { get; set; }
		public string serverId { get; set; }

		public string UUID { get; set; }
		public int processId { get; set; }
        
		/// <summary>
		/// Must run before any Firestore or Pub/Sub client is built, because those libraries read
		/// GOOGLE_APPLICATION_CREDENTIALS when they create credentials.
		/// </summary>
		public void GoogleCredential()
		{
			var path = AppDomain.CurrentDomain.BaseDirectory;
			var gooPath = path + "galroza-server.json";

			Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", gooPath);
		}

		public void SetIds(string packerId, string serverId)
        {
			this.serverId = serverId;
			this.packerId = packerId;
			this.UUID = Guid.NewGuid().ToString();
			this.processId = Process.GetCurrentProcess().Id;

			var logFile = $"Log/fenteTo-{packerId}.log";

			log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo("log4net.xml"));
			// Assumes log4net.xml declares a RollingFileAppender first, or the cast throws;
			// ActivateOptions makes the new File path take effect.
			var appender = (log4net.Appender.RollingFileAppender) LogManager.GetRepository().GetAppenders()[0];
			appender.File = logFile;
			appender.ActivateOptions();

			Global.Log = LogManager.GetLogger("");
			Global.AddInfo($"Start log " + logFile);
			Global.AddInfo($"serverId: " + this.serverId);
			Global.AddInfo($"packerId: " + this.packerId);
			Global.AddInfo($"UUID: " + this.UUID);
			Global.AddInfo($"ProcessId: {processId}");
		}
    }
}
