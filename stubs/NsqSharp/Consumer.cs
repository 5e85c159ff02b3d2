// Replacement for the NsqSharp client library, which NuGet does not serve here. A small NSQ
// consumer written from the service's calls: it finds nsqd through nsqlookupd's HTTP /lookup and
// speaks the NSQ V2 TCP protocol. Only the members that the service calls are public.
using System.Collections.Concurrent;
using System.Text.Json;

namespace NsqSharp;

public class Consumer
{
    private const int MaxAttempts = 5;
    private static readonly TimeSpan LookupInterval = TimeSpan.FromSeconds(5);
    private readonly string _topic;
    private readonly string _channel;
    private readonly BlockingCollection<Message> _messages = new();
    private readonly List<Connection> _connections = new();
    private readonly List<Thread> _workers = new();
    private readonly CancellationTokenSource _stopping = new();
    private IHandler? _handler;
    private int _maxInFlight = 1;

    public Consumer(string topic, string channel)
    {
        _topic = topic;
        _channel = channel;
    }

    /// <summary>Handles messages on the given number of threads, with as many in flight.</summary>
    public void AddHandler(IHandler handler, int threads = 1)
    {
        _handler = handler;
        _maxInFlight = threads;
        for (int i = 0; i < threads; i++)
        {
            var worker = new Thread(Work) { IsBackground = true, Name = "nsq-handler" };
            _workers.Add(worker);
            worker.Start();
        }
    }

    /// <summary>
    /// Asks each nsqlookupd for the topic's producers and connects to them, again at an interval
    /// while there is no connection. Failures are written to the console, never thrown.
    /// </summary>
    public void ConnectToNsqLookupd(string[] addresses)
    {
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            while (!_stopping.IsCancellationRequested)
            {
                bool connected;
                lock (_connections)
                    connected = _connections.Count > 0;
                if (!connected)
                    foreach (var address in addresses)
                        await LookupAndConnect(http, address);
                await Task.Delay(LookupInterval, _stopping.Token).ContinueWith(_ => { });
            }
        });
    }

    /// <summary>Sends CLS to nsqd, lets the messages in hand complete, then closes.</summary>
    public void Stop()
    {
        _stopping.Cancel();
        Connection[] connections;
        lock (_connections)
            connections = _connections.ToArray();
        foreach (var connection in connections)
            connection.StartClose();
        _messages.CompleteAdding();
        foreach (var worker in _workers)
            worker.Join();
        foreach (var connection in connections)
            connection.Close();
    }

    private async Task LookupAndConnect(HttpClient http, string address)
    {
        string url = (address.Contains("://") ? address : "http://" + address).TrimEnd('/')
            + "/lookup?topic=" + Uri.EscapeDataString(_topic);
        try
        {
            using var lookup = JsonDocument.Parse(await http.GetStringAsync(url, _stopping.Token));
            foreach (var producer in lookup.RootElement.GetProperty("producers").EnumerateArray())
            {
                string host = producer.GetProperty("broadcast_address").GetString()!;
                int port = producer.GetProperty("tcp_port").GetInt32();
                var connection = new Connection($"{host}:{port}", OnMessage, OnClosed);
                lock (_connections)
                {
                    if (_stopping.IsCancellationRequested || _connections.Any(c => c.Endpoint == connection.Endpoint))
                        continue;
                    connection.Open(host, port, _topic, _channel, _maxInFlight);
                    _connections.Add(connection);
                }
            }
        }
        catch (Exception ex) when (!_stopping.IsCancellationRequested)
        {
            Console.WriteLine($"nsq: lookup of topic {_topic} at {url} failed: {ex.Message}");
        }
    }

    private void OnMessage(Message message)
    {
        try
        {
            _messages.Add(message);
        }
        catch (InvalidOperationException)
        {
            message.Requeue();
        }
    }

    private void OnClosed(Connection connection)
    {
        lock (_connections)
            _connections.Remove(connection);
    }

    // After HandleMessage returns the message is finished unless it already was; when it throws,
    // the message is requeued. One delivered more than MaxAttempts times is only logged.
    private void Work()
    {
        foreach (var message in _messages.GetConsumingEnumerable())
        {
            try
            {
                if (message.Attempts > MaxAttempts)
                    _handler!.LogFailedMessage(message);
                else
                    _handler!.HandleMessage(message);
                message.Finish();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"nsq: message {message.Id} failed and is requeued: {ex.Message}");
                message.Requeue();
            }
        }
    }
}
