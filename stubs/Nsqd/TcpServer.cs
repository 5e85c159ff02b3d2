// Stand-in for nsqd (see Program.cs): the consumer's side of the TCP protocol V2, that is the
// magic, SUB, RDY, FIN, REQ, NOP and CLS, and a heartbeat every 30 seconds.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Nsqd;

internal class TcpServer(Broker broker, int port) : BackgroundService
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            while (true)
                _ = Serve(await listener.AcceptTcpClientAsync(stopping), stopping);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task Serve(TcpClient client, CancellationToken stopping)
    {
        using var connection = client;
        var stream = client.GetStream();
        var subscriber = new Subscriber(stream);
        // Heartbeats are only sent; nsqd closes a connection that leaves two of them unanswered,
        // which this stub never does.
        using var heartbeat = new Timer(_ => subscriber.Respond("_heartbeat_"), null, HeartbeatInterval, HeartbeatInterval);
        try
        {
            var magic = new byte[4];
            await stream.ReadExactlyAsync(magic, stopping);
            if (Encoding.ASCII.GetString(magic) != "  V2")
                return;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync(stopping) is { } line)
            {
                string[] words = line.Split(' ');
                switch (words[0])
                {
                    case "SUB" when words.Length == 3:
                        broker.Subscribe(subscriber, words[1]);
                        subscriber.Respond("OK");
                        break;
                    case "RDY" when words.Length == 2 && int.TryParse(words[1], out int count):
                        broker.Ready(subscriber, count);
                        break;
                    // REQ's delay in words[2] is ignored and the message is requeued at once,
                    // whereas nsqd holds it back for that many milliseconds.
                    case "FIN" or "REQ" when words.Length >= 2:
                        if (!broker.Respond(subscriber, words[1], requeue: words[0] == "REQ"))
                            subscriber.Send(Subscriber.FrameTypeError, Encoding.UTF8.GetBytes($"E_{words[0]}_FAILED {line}"));
                        break;
                    case "NOP":
                        break;
                    case "CLS":
                        broker.Close(subscriber);
                        subscriber.Respond("CLOSE_WAIT");
                        break;
                    // IDENTIFY, TOUCH, AUTH and the publish commands get E_INVALID here, though
                    // nsqd handles them.
                    default:
                        subscriber.Send(Subscriber.FrameTypeError, Encoding.UTF8.GetBytes($"E_INVALID {line}"));
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException)
        {
        }
        finally
        {
            broker.Disconnect(subscriber);
        }
    }
}

/// <summary>One consumer connection and the messages it holds in flight.</summary>
internal class Subscriber(Stream stream)
{
    public const int FrameTypeResponse = 0;
    public const int FrameTypeError = 1;
    public const int FrameTypeMessage = 2;

    public string? Topic { get; set; }
    public int Ready { get; set; }
    public bool Closing { get; set; }
    public Dictionary<string, QueuedMessage> InFlight { get; } = new();

    public void Respond(string text) => Send(FrameTypeResponse, Encoding.UTF8.GetBytes(text));

    // Frame: 4-byte big-endian size of what follows, 4-byte big-endian type, then the data.
    public void Send(int type, byte[] data)
    {
        var frame = new byte[8 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, 4 + data.Length);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), type);
        data.CopyTo(frame, 8);
        try
        {
            lock (this)
                stream.Write(frame);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }
}
