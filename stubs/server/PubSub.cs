// Stand-in for Google Pub/Sub: the plainest working form of its gRPC API that the real client
// (Google.Cloud.PubSub.V1) needs. Topics live in memory; a subscription gets every message
// published to its topic after it was made, and keeps each one until it is acknowledged.
using System.Collections.Concurrent;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace StandInServer
{
    /// <summary>
    /// Holds topics, subscriptions and unacknowledged messages in memory, shared by the two gRPC
    /// services. Unlike Google Pub/Sub, the only topics are clientQ and serverQ, made by the
    /// constructor, unless code in this process calls CreateTopic. The publisher service overrides
    /// Publish alone, so other Publisher calls fall to the generated base class, which answers
    /// Unimplemented. Nothing outlasts the process.
    /// </summary>
    public sealed class PubSubBroker
    {
        private readonly ConcurrentDictionary<string, List<Action<PubsubMessage>>> _topics = new();
        private readonly ConcurrentDictionary<string, SubscriptionState> _subscriptions = new();
        private long _nextId;

        public PubSubBroker(IConfiguration config)
        {
            Project = config["PubSub:Project"] ?? "galroza-standin";
            CreateTopic(TopicName.FromProjectTopic(Project, "clientQ").ToString());
            CreateTopic(TopicName.FromProjectTopic(Project, "serverQ").ToString());
        }

        public string Project { get; }

        public void CreateTopic(string topic) => _topics.TryAdd(topic, new List<Action<PubsubMessage>>());

        /// <summary>A listener inside this program, such as the console's view of serverQ.</summary>
        public void Listen(string topic, Action<PubsubMessage> listener)
        {
            var listeners = _topics[topic];
            lock (listeners) listeners.Add(listener);
        }

        public string Publish(string topic, PubsubMessage message)
        {
            if (!_topics.TryGetValue(topic, out var listeners))
                throw new RpcException(new Status(StatusCode.NotFound, "Topic not found: " + topic));
            var copy = message.Clone();
            copy.MessageId = Interlocked.Increment(ref _nextId).ToString();
            copy.PublishTime = Timestamp.FromDateTime(DateTime.UtcNow);
            Action<PubsubMessage>[] all;
            lock (listeners) all = listeners.ToArray();
            foreach (var listener in all)
                listener(copy);
            return copy.MessageId;
        }

        public SubscriptionState CreateSubscription(Subscription request)
        {
            if (!_topics.ContainsKey(request.Topic))
                throw new RpcException(new Status(StatusCode.NotFound, "Topic not found: " + request.Topic));
            var state = new SubscriptionState(request.Clone());
            if (state.Info.AckDeadlineSeconds <= 0) state.Info.AckDeadlineSeconds = 10;
            if (!_subscriptions.TryAdd(request.Name, state))
                throw new RpcException(new Status(StatusCode.AlreadyExists, "Subscription already exists: " + request.Name));
            Listen(request.Topic, state.Enqueue);
            return state;
        }

        public SubscriptionState GetSubscription(string name) =>
            _subscriptions.TryGetValue(name, out var state) && !state.Deleted ? state
                : throw new RpcException(new Status(StatusCode.NotFound, "Subscription not found: " + name));

        public void DeleteSubscription(string name)
        {
            if (!_subscriptions.TryRemove(name, out var state))
                throw new RpcException(new Status(StatusCode.NotFound, "Subscription not found: " + name));
            state.Deleted = true;
        }
    }

    /// <summary>Messages waiting for delivery, and those delivered but not yet acknowledged.</summary>
    public sealed class SubscriptionState
    {
        private readonly object _lock = new();
        private readonly Queue<PubsubMessage> _ready = new();
        private readonly Dictionary<string, (PubsubMessage Message, DateTime Deadline, int Attempt)> _outstanding = new();
        private readonly SemaphoreSlim _signal = new(0);
        private long _nextAck;

        public SubscriptionState(Subscription info) => Info = info;

        public Subscription Info { get; }
        public bool Deleted { get; set; }

        public void Enqueue(PubsubMessage message)
        {
            if (Deleted) return;
            lock (_lock) _ready.Enqueue(message);
            _signal.Release();
        }

        /// <summary>Waits up to a second for messages; those whose ack deadline passed are delivered again.</summary>
        public async Task<List<ReceivedMessage>> Take(int deadlineSeconds, CancellationToken cancel)
        {
            // Google Pub/Sub redelivers expired messages by itself, but here expired deliveries
            // are found only in this method, so they come back only while a StreamingPull is
            // running.
            await _signal.WaitAsync(TimeSpan.FromSeconds(1), cancel);
            var result = new List<ReceivedMessage>();
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var expired in _outstanding.Where(kv => kv.Value.Deadline < now).ToList())
                {
                    _outstanding.Remove(expired.Key);
                    result.Add(Deliver(expired.Value.Message, expired.Value.Attempt + 1, deadlineSeconds));
                }
                while (_ready.Count > 0)
                    result.Add(Deliver(_ready.Dequeue(), 1, deadlineSeconds));
            }
            return result;
        }

        private ReceivedMessage Deliver(PubsubMessage message, int attempt, int deadlineSeconds)
        {
            var ackId = Interlocked.Increment(ref _nextAck).ToString();
            _outstanding[ackId] = (message, DateTime.UtcNow.AddSeconds(deadlineSeconds), attempt);
            // Unlike Google Pub/Sub, which leaves DeliveryAttempt at 0 unless the subscription has
            // a dead-letter policy, this fills it in on every delivery, counting from 1.
            return new ReceivedMessage { AckId = ackId, Message = message, DeliveryAttempt = attempt };
        }

        public void Ack(IEnumerable<string> ackIds)
        {
            lock (_lock)
                foreach (var id in ackIds) _outstanding.Remove(id);
        }

        /// <summary>A deadline of 0 hands the message back for delivery at once (a nack).</summary>
        public void ModifyDeadline(IEnumerable<string> ackIds, int seconds)
        {
            bool nacked = false;
            lock (_lock)
            {
                foreach (var id in ackIds)
                {
                    if (!_outstanding.TryGetValue(id, out var entry)) continue;
                    // Google Pub/Sub takes ack deadlines only up to 600 seconds; here any value is
                    // accepted, and a negative one acts as a nack just as 0 does.
                    if (seconds <= 0)
                    {
                        _outstanding.Remove(id);
                        _ready.Enqueue(entry.Message);
                        nacked = true;
                    }
                    else
                        _outstanding[id] = (entry.Message, DateTime.UtcNow.AddSeconds(seconds), entry.Attempt);
                }
            }
            if (nacked) _signal.Release();
        }
    }

    public sealed class PublisherService : Publisher.PublisherBase
    {
        private readonly PubSubBroker _broker;
        public PublisherService(PubSubBroker broker) => _broker = broker;

        public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context)
        {
            var response = new PublishResponse();
            foreach (var message in request.Messages)
                response.MessageIds.Add(_broker.Publish(request.Topic, message));
            return Task.FromResult(response);
        }
    }

    public sealed class SubscriberService : Subscriber.SubscriberBase
    {
        private readonly PubSubBroker _broker;
        public SubscriberService(PubSubBroker broker) => _broker = broker;

        public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context) =>
            Task.FromResult(_broker.CreateSubscription(request).Info);

        public override Task<Subscription> GetSubscription(GetSubscriptionRequest request, ServerCallContext context) =>
            Task.FromResult(_broker.GetSubscription(request.Subscription).Info);

        public override Task<Empty> DeleteSubscription(DeleteSubscriptionRequest request, ServerCallContext context)
        {
            _broker.DeleteSubscription(request.Subscription);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context)
        {
            _broker.GetSubscription(request.Subscription).Ack(request.AckIds);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> ModifyAckDeadline(ModifyAckDeadlineRequest request, ServerCallContext context)
        {
            _broker.GetSubscription(request.Subscription).ModifyDeadline(request.AckIds, request.AckDeadlineSeconds);
            return Task.FromResult(new Empty());
        }

        public override async Task StreamingPull(IAsyncStreamReader<StreamingPullRequest> requestStream, IServerStreamWriter<StreamingPullResponse> responseStream, ServerCallContext context)
        {
            if (!await requestStream.MoveNext(context.CancellationToken)) return;
            var first = requestStream.Current;
            var state = _broker.GetSubscription(first.Subscription);
            // The flow-control limits in the first request, MaxOutstandingMessages and
            // MaxOutstandingBytes, are ignored, so unlike Google Pub/Sub every waiting message
            // goes out in one response.
            int deadline = first.StreamAckDeadlineSeconds > 0 ? first.StreamAckDeadlineSeconds : state.Info.AckDeadlineSeconds;
            Apply(state, first);

            using var done = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            var reader = Task.Run(async () =>
            {
                try
                {
                    while (await requestStream.MoveNext(done.Token))
                        Apply(state, requestStream.Current);
                }
                catch (Exception)
                {
                }
                done.Cancel();
            });
            try
            {
                while (!done.IsCancellationRequested && !state.Deleted)
                {
                    var messages = await state.Take(deadline, done.Token);
                    if (messages.Count == 0) continue;
                    var response = new StreamingPullResponse();
                    response.ReceivedMessages.AddRange(messages);
                    await responseStream.WriteAsync(response);
                }
            }
            catch (OperationCanceledException)
            {
            }
            done.Cancel();
            await reader;
        }

        private static void Apply(SubscriptionState state, StreamingPullRequest request)
        {
            state.Ack(request.AckIds);
            for (int i = 0; i < request.ModifyDeadlineAckIds.Count; i++)
                state.ModifyDeadline(new[] { request.ModifyDeadlineAckIds[i] }, request.ModifyDeadlineSeconds[i]);
        }
    }
}
