// Replacement for the NsqSharp client library (see Consumer.cs): one TCP connection to nsqd,
// speaking the NSQ V2 protocol for a single subscription.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace NsqSharp;

internal class Connection
{
    private const int FrameTypeError = 1;
    private const int FrameTypeMessage = 2;
    private readonly TcpClient _client = new();
    private readonly object _writeLock = new();
    private readonly Action<Message> _onMessage;
    private readonly Action<Connection> _onClosed;
    private NetworkStream _stream = null!;
    private volatile bool _closing;

    public Connection(string endpoint, Action<Message> onMessage, Action<Connection> onClosed)
    {
        Endpoint = endpoint;
        _onMessage = onMessage;
        _onClosed = onClosed;
    }

    public string Endpoint { get; }

    public void Open(string host, int port, string topic, string channel, int maxInFlight)
    {
        _client.Connect(host, port);
        _stream = _client.GetStream();
        // Goes from the magic straight to SUB; NsqSharp first sends IDENTIFY to agree on features,
        // which this stub never does.
        _stream.Write("  V2"u8);
        Send($"SUB {topic} {channel}");
        var (type, data) = ReadFrame();
        if (type != 0 || Encoding.ASCII.GetString(data) != "OK")
            throw new IOException($"SUB {topic} {channel} refused: {Encoding.ASCII.GetString(data)}");
        // Each connection is given the whole max-in-flight here, whereas NsqSharp divides it among
        // its connections.
        Send($"RDY {maxInFlight}");
        new Thread(Read) { IsBackground = true, Name = "nsq-reader " + Endpoint }.Start();
    }

    public void Send(string command)
    {
        try
        {
            lock (_writeLock)
                _stream.Write(Encoding.UTF8.GetBytes(command + "\n"));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Console.WriteLine($"nsq: {command} to {Endpoint} not sent: {ex.Message}");
        }
    }

    /// <summary>Asks nsqd to stop sending; it answers CLOSE_WAIT, which ends the reader.</summary>
    public void StartClose()
    {
        _closing = true;
        Send("CLS");
    }

    public void Close()
    {
        _closing = true;
        _client.Dispose();
    }

    private void Read()
    {
        try
        {
            while (true)
            {
                var (type, data) = ReadFrame();
                string text = type == FrameTypeMessage ? string.Empty : Encoding.UTF8.GetString(data);
                if (type == FrameTypeMessage)
                    _onMessage(new Message(this, data));
                else if (type == FrameTypeError)
                    Console.WriteLine($"nsq: error from {Endpoint}: {text}");
                else if (text == "_heartbeat_")
                    Send("NOP");
                else if (text == "CLOSE_WAIT")
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException)
        {
            if (!_closing)
                Console.WriteLine($"nsq: connection to {Endpoint} lost: {ex.Message}");
            _client.Dispose();
        }
        _onClosed(this);
    }

    // Frame: 4-byte big-endian size of what follows, 4-byte big-endian type, then the data.
    private (int Type, byte[] Data) ReadFrame()
    {
        var header = new byte[8];
        _stream.ReadExactly(header);
        var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header) - 4];
        _stream.ReadExactly(data);
        return (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)), data);
    }
}
