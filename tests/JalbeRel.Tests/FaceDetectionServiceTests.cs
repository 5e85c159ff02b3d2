/*
 * Starts an nsqd server on three free ports and hosts FaceDetectionService on the "faces" topic,
 * using a recording processor whose first call fails. It publishes through nsqd's HTTP /pub
 * endpoint. The failed delivery must come back and succeed, and after a stop and restart the next
 * message must arrive without the earlier one being delivered again.
 */
using JalbeRel.DAL.Interfaces;
using JalbeRel.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace JalbeRel.Tests;

public class FaceDetectionServiceTests
{
    [Fact]
    public async Task PublishedEventIsFinishedOnceProcessedAndRequeuedWhenProcessingFails()
    {
        int lookupPort = Wait.FreePort(), httpPort = Wait.FreePort(), tcpPort = Wait.FreePort();
        await using var nsqd = Nsqd.NsqdServer.Create(lookupPort, httpPort, tcpPort);
        await nsqd.StartAsync();
        // With one failure left, the first call throws and the second succeeds.
        var processor = new RecordingProcessor { FailuresLeft = 1 };
        using var host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["NsqSettings:Topic"] = "faces",
                ["NsqSettings:Channel"] = "service",
                ["NsqSettings:NsqDaemon"] = $"127.0.0.1:{lookupPort}",
            }))
            .ConfigureServices(services => services
                .AddSingleton<IFaceDetectionProcessor>(processor)
                .AddSingleton<IFaceDetectionService, FaceDetectionService>())
            .Build();
        var service = host.Services.GetRequiredService<IFaceDetectionService>();
        using var http = new HttpClient();
        async Task Publish(int batchId) => (await http.PostAsync($"http://127.0.0.1:{httpPort}/pub?topic=faces",
            new StringContent($"{{\"EventName\":\"BATCH_GROUP_PHOTO_RECOGNITION\",\"EventArgs\":[{{\"Key\":\"BatchId\",\"Value\":{batchId}}}]}}")))
            .EnsureSuccessStatusCode();

        service.Start();
        await Publish(41);
        // Two calls means the failed delivery and its redelivery.
        await Wait.Until(() => processor.Calls.Count == 2);
        service.Stop();

        // A message left unfinished would be delivered again, before the next one, after a restart.
        service.Start();
        await Publish(42);
        // The wait ends at 3 or more calls, so a repeated batch 41 ahead of 42 still ends it and
        // then fails the exact-list check below.
        await Wait.Until(() => processor.Calls.Count >= 3);
        service.Stop();
        Assert.Equal(["batch 41", "batch 41", "batch 42"], processor.Calls);
        await nsqd.StopAsync();
    }
}
