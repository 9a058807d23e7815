/*
 * Subscribes this packer to a Pub/Sub topic and hands each message to the monitor as a command
 * line. Listen builds a subscription named from the packer and server ids, deleting any old one
 * first unless KEEP_CHANNEL is set. It stores the name in Global.subscriptionId, which
 * RemoveSubscription reads to know what to delete.
 */
using Google.Api.Gax.ResourceNames;
using Google.Cloud.Firestore;
using Google.Cloud.Firestore.V1;
using Google.Cloud.PubSub.V1;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text;

namespace fenteTo
{
	public class ClsChannel
	{
		
		public async Task Listen()
		{
			// E.g. packerId "P1" and serverId "S2" give "clientQ-packer-P1%S2", so each packer and
			// server pair gets its own queue.
			var subid = $"clientQ-packer-{Global.auth.packerId}%{Global.auth.serverId}";
			SubscriptionName subscriptionName = null;

            Global.AddInfo($"Wait to listen channel " + subid);

			if (!Global.KEEP_CHANNEL)
			{
				// Set before the removal because RemoveSubscription takes the name from
				// Global.subscriptionId.
				Global.subscriptionId = subid;
				await RemoveSubscription();
			}

            try
			{
				var subscriberService = await new SubscriberServiceApiClientBuilder { EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction }.BuildAsync();

                TopicName topicName = TopicName.FromProjectTopic(Global.projectId, Global.topicClient);
				subscriptionName = new SubscriptionName(Global.projectId, subid);

				await subscriberService.CreateSubscriptionAsync(subscriptionName, topicName, pushConfig: null, ackDeadlineSeconds: 10);
			}
			catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.AlreadyExists)
			{
				// The existing subscription is reused as it is; subscriptionName was assigned
				// before the create call, so the subscriber below still attaches to it.
				Global.AddInfo($"Subscription {subid} existed. Exception: {ex.StatusCode}");
				//overwrite, alert there exist another packer running.
				Global.AddInfo("*** WARNING: overwrite the existed Subscription " + subid + ". ***");
			}

			var subscriber = await new SubscriberClientBuilder { SubscriptionName = subscriptionName, EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction }.BuildAsync();
			Global.AddInfo("Listen to " + subid);

			Global.subscriptionId = subid;
			// The handler blocks on RunCommand and then acks every message, including ones
			// RunCommand dropped or failed on, so none are redelivered; Listen returns without
			// awaiting the pull task.
			Task startTask = subscriber.StartAsync((message, cancel) =>
			{
				string text = System.Text.Encoding.UTF8.GetString(message.Data.ToArray());
                Global.monitor.RunCommand(text).Wait();
                return Task.FromResult(SubscriberClient.Reply.Ack);
			});
		}

        internal async Task RemoveSubscription()
        {
            try
            {
                var subId = Global.subscriptionId;
                var projectId = Global.projectId;

                // An empty name means there is nothing to delete; any delete failure, such as a
                // missing subscription, is logged and swallowed so the caller carries on.
                if (!String.IsNullOrEmpty(subId))
                {

                    Global.AddInfo("Wait to remove channel " + subId);

                    var subscriberService = new SubscriberServiceApiClientBuilder { EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction }.Build();
                    var subscriptionName = new SubscriptionName(projectId, subId);

                    await subscriberService.DeleteSubscriptionAsync(subscriptionName);
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo("Exception: " + ex.Message);
            }
        }
    }
}
