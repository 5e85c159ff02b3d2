// Stand-in for nsqd (see Program.cs): the topics' queues. Each message goes to one subscribed
// connection within its RDY count and stays in flight until FIN; REQ or a dropped connection puts
// it back. Messages wait for the first subscriber.
using System.Buffers.Binary;
using System.Text;

namespace Nsqd;

public class Broker
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Queue<QueuedMessage>> _pending = new();
    private readonly List<Subscriber> _subscribers = new();
    private long _nextId;

    public void Publish(string topic, byte[] body)
    {
        lock (_lock)
        {
            Pending(topic).Enqueue(new QueuedMessage($"{++_nextId:x16}", body));
            Dispatch(topic);
        }
    }

    /// <summary>
    /// The channel plays no part here: all subscribers of a topic share one queue and each message
    /// reaches only one of them, while nsqd gives every channel its own copy.
    /// </summary>
    internal void Subscribe(Subscriber subscriber, string topic)
    {
        lock (_lock)
        {
            subscriber.Topic = topic;
            _subscribers.Add(subscriber);
        }
    }

    internal void Ready(Subscriber subscriber, int count) => Change(subscriber, () => subscriber.Ready = count);

    internal void Close(Subscriber subscriber) => Change(subscriber, () => subscriber.Closing = true);

    /// <summary>FIN (requeue false) or REQ (requeue true) of a message in flight.</summary>
    internal bool Respond(Subscriber subscriber, string id, bool requeue)
    {
        lock (_lock)
        {
            if (!subscriber.InFlight.Remove(id, out var message))
                return false;
            if (requeue)
                Pending(subscriber.Topic!).Enqueue(message);
            Dispatch(subscriber.Topic!);
            return true;
        }
    }

    internal void Disconnect(Subscriber subscriber)
    {
        lock (_lock)
        {
            _subscribers.Remove(subscriber);
            if (subscriber.Topic == null)
                return;
            foreach (var message in subscriber.InFlight.Values)
                Pending(subscriber.Topic).Enqueue(message);
            subscriber.InFlight.Clear();
            Dispatch(subscriber.Topic);
        }
    }

    private void Change(Subscriber subscriber, Action change)
    {
        lock (_lock)
        {
            change();
            if (subscriber.Topic != null)
                Dispatch(subscriber.Topic);
        }
    }

    private Queue<QueuedMessage> Pending(string topic)
    {
        if (!_pending.TryGetValue(topic, out var queue))
            _pending[topic] = queue = new Queue<QueuedMessage>();
        return queue;
    }

    private void Dispatch(string topic)
    {
        var queue = Pending(topic);
        while (queue.Count > 0)
        {
            var subscriber = _subscribers
                .Where(s => s.Topic == topic && !s.Closing && s.InFlight.Count < s.Ready)
                .MinBy(s => s.InFlight.Count);
            if (subscriber == null)
                return;
            var message = queue.Dequeue();
            message.Attempts++;
            // A message stays in flight until FIN, REQ or disconnect; nsqd also requeues one left
            // unfinished past its message timeout.
            subscriber.InFlight[message.Id] = message;
            // Message frame data: 8-byte timestamp (ns), 2-byte attempts, 16-byte id, then the body.
            var data = new byte[26 + message.Body.Length];
            BinaryPrimitives.WriteInt64BigEndian(data, message.Timestamp);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(8), (ushort)message.Attempts);
            Encoding.ASCII.GetBytes(message.Id, data.AsSpan(10));
            message.Body.CopyTo(data, 26);
            subscriber.Send(Subscriber.FrameTypeMessage, data);
        }
    }
}

internal class QueuedMessage(string id, byte[] body)
{
    public string Id { get; } = id;
    public byte[] Body { get; } = body;
    public long Timestamp { get; } = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100;
    public int Attempts { get; set; }
}
