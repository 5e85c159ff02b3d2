/*
 * Test helpers. RecordingProcessor stores each call as text in a concurrent queue and can fail a
 * set number of calls. FakeMessage gives a UTF-8 body and counts calls to Finish. Wait picks a
 * free loopback port and polls a condition until it holds.
 */
using JalbeRel.DAL.Interfaces;
using NsqSharp;
using System.Collections.Concurrent;
using System.Text;

namespace JalbeRel.Tests;

/// <summary>Records the processor calls that the handler makes.</summary>
public class RecordingProcessor : IFaceDetectionProcessor
{
    /// <summary>
    /// A concurrent queue lets the test read the calls while the service adds to them from its
    /// consumer.
    /// </summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    /// <summary>How many of the next calls fail, as a database outage would.</summary>
    public int FailuresLeft { get; set; }

    public Task RecogniseFacesFromGroupPhotoByBatchId(int batchId)
    {
        Calls.Enqueue($"batch {batchId}");
        // The decrement happens after the check. With 1 left, the first call sees 1 and fails, and
        // the next sees 0 and succeeds. The failure is returned as a faulted task and is not
        // thrown.
        return FailuresLeft-- > 0 ? Task.FromException(new TimeoutException("outage")) : Task.CompletedTask;
    }

    public Task RecognizeAndMapUserPhotos(List<int> userPhotoIds, int userId)
    {
        // Recorded as, for example, "user 5 [1,2]".
        Calls.Enqueue($"user {userId} [{string.Join(",", userPhotoIds)}]");
        return Task.CompletedTask;
    }
}

public class FakeMessage(string body) : IMessage
{
    public byte[] Body { get; } = Encoding.UTF8.GetBytes(body);

    public int Finished { get; private set; }

    public void Finish() => Finished++;
}

public static class Wait
{
    public static int FreePort()
    {
        // Port 0 lets the operating system choose the port, which is released again on Stop.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Checks every 50 ms and fails the test once 20 seconds have passed.
        for (var waited = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(50))
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), "timed out");
    }
}
