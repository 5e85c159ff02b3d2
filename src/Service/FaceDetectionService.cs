/*
 * Hosts the NSQ consumer behind the IFaceDetectionService start/stop contract. Start reads the
 * topic, channel and lookup address from NsqSettings, builds a Consumer with one
 * FaceDetectionHandler and connects through nsqlookupd discovery. Stop halts that consumer.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using NsqSharp;
using JalbeRel.DAL.Interfaces;

namespace JalbeRel.Service;

public class FaceDetectionService : IFaceDetectionService
{
    private readonly ILogger<FaceDetectionService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Set only in Start, so it is null until then; Stop allows for that.
    /// </summary>
    private Consumer _consumer;
    private readonly IFaceDetectionProcessor _faceDetectionProcessor;

    public FaceDetectionService(ILogger<FaceDetectionService> logger, IConfiguration configuration, ILoggerFactory loggerFactory, IFaceDetectionProcessor faceDetectionProcessor)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _configuration = configuration;
        _faceDetectionProcessor = faceDetectionProcessor;
    }

    public void Start()
    {
        _logger.LogInformation("### Face Detection Service Started ###");

        var topic = _configuration["NsqSettings:Topic"];
        var channel = _configuration["NsqSettings:Channel"];
        var nsqDaemon = _configuration["NsqSettings:NsqDaemon"];

        _consumer = new Consumer(topic, channel);
        var logger = _loggerFactory.CreateLogger<FaceDetectionHandler>();
        // The handler is built directly rather than resolved from the container, and it reuses the
        // injected processor. The 1 is the handler concurrency, which gives a single
        // message-processing thread.
        _consumer.AddHandler(new FaceDetectionHandler(logger, _faceDetectionProcessor), 1);
        // The NsqDaemon value is used as an nsqlookupd address, so it must point at a lookup
        // service rather than at an nsqd instance.
        _consumer.ConnectToNsqLookupd(new[] { nsqDaemon });
    }

    public void Stop()
    {
        _consumer?.Stop();
        _logger.LogInformation("### Face Detection Service Stopped ###");
    }
}
