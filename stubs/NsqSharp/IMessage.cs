// Replacement for the NsqSharp client library (see Consumer.cs): one message delivered by nsqd.
namespace NsqSharp;

public interface IMessage
{
    byte[] Body { get; }

    void Finish();
}

internal class Message : IMessage
{
    private readonly Connection _connection;
    private int _responded;

    // Message frame data: 8-byte timestamp, 2-byte big-endian attempts, 16-byte ASCII id, body.
    public Message(Connection connection, byte[] data)
    {
        _connection = connection;
        Attempts = data[8] << 8 | data[9];
        Id = System.Text.Encoding.ASCII.GetString(data, 10, 16);
        Body = data[26..];
    }

    public byte[] Body { get; }

    internal int Attempts { get; }

    internal string Id { get; }

    public void Finish() => Respond("FIN " + Id);

    internal void Requeue() => Respond($"REQ {Id} 0");

    private void Respond(string command)
    {
        if (Interlocked.Exchange(ref _responded, 1) == 0)
            _connection.Send(command);
    }
}
