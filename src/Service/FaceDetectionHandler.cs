/*
 * Consumes NSQ messages that carry JSON events and dispatches them to the face-recognition
 * processor. HandleMessage decodes the body as UTF-8, deserializes an Event and switches on its
 * EventName. A batch event passes a BatchId, and a user-photo event passes a list of photo ids
 * with a UserId. The work runs synchronously under a static lock, so at most one event is
 * processed at a time across all handler instances in the process. The message is finished unless
 * a processor task failed; in that case the exception is rethrown and the message stays
 * unfinished.
 */
using NsqSharp;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System;
using System.Text;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using IncidentReporter.JalbeRel.Models;
using Serilog.Context;
using System.Linq;
using System.Collections.Generic;
using JalbeRel.DAL.Interfaces;
using JalbeRel.Models;

namespace JalbeRel.Service;

public class FaceDetectionHandler(ILogger<FaceDetectionHandler> logger,
    IFaceDetectionProcessor processor) : IHandler, IFaceDetectionHandler
{
    private readonly ILogger<FaceDetectionHandler> _logger = logger;
    /// <summary>
    /// Static, so every FaceDetectionHandler instance shares one lock rather than each handler
    /// having its own.
    /// </summary>
    private static readonly object _syncLock = new();
    private readonly IFaceDetectionProcessor _processor = processor;

    public void HandleMessage(IMessage message)
    {
        var receivedMessage = Encoding.UTF8.GetString(message.Body);

        _logger.LogInformation("Received Message: " + receivedMessage);

        // Blank or whitespace-only bodies are finished at once, so they are acknowledged and not
        // handed out again.
        if (string.IsNullOrWhiteSpace(receivedMessage))
        {
            _logger.LogInformation("Message is empty, ending the process");
            message.Finish();
            return;
        }

        lock (_syncLock)
        {
            try
            {
                _logger.LogInformation("### Start Event Execution ###");
                // Malformed JSON throws here instead of returning null. The catch below logs it,
                // and because it is not an AggregateException, the message is then finished.
                var eventData = JsonConvert.DeserializeObject<IncidentReporter.JalbeRel.Models.Event>(receivedMessage);
                // A body that parses but lacks EventName or RawEventArgs, such as the JSON literal
                // null or {}, is finished without a retry.
                if (eventData == null || string.IsNullOrWhiteSpace(eventData.EventName) || eventData.RawEventArgs == null)
                {
                    _logger.LogError("Failed to deserialize event. Message is not in valid JSON format.");
                    message.Finish();
                    return;
                }

                eventData.OnDeserialized();

                using (LogContext.PushProperty("EventName", eventData.EventName))
                {
                    _logger.LogInformation("### Started process for Execution of Event: " + eventData.EventName + " ###");

                    switch (eventData.EventName)
                    {
                        case nameof(FaceRecognitionEnums.BATCH_GROUP_PHOTO_RECOGNITION):
                            // BatchId is converted with ToString and then parsed, so both 17 and
                            // "17" give batchId 17. A missing key or text like "abc" only logs a
                            // warning, and the message is still finished.
                            if (eventData.EventArgs.TryGetValue("BatchId", out var batchIdObj) &&
                                int.TryParse(batchIdObj?.ToString(), out int batchId))
                            {
                                _logger.LogInformation($"Processing Batch Group Photo Recognition BatchId: {batchId}");
                                // Wait blocks this consumer thread until processing ends, and
                                // failures surface as an AggregateException rethrown below.
                                _processor.RecogniseFacesFromGroupPhotoByBatchId(batchId).Wait();
                            }
                            else
                            {
                                _logger.LogWarning("BatchId is missing or invalid in the event data.");
                            }
                            break;

                        case nameof(FaceRecognitionEnums.RECOGNIZE_USER_PHOTOS):
                            // StringUserPhotoIds must be a string that holds a JSON array, such as
                            // "[3,7,9]"; an actual array value fails the string pattern and falls
                            // to the warning. UserId is parsed the same way as BatchId.
                            if (eventData.EventArgs.TryGetValue("StringUserPhotoIds", out var photoIdsObj) &&
                                eventData.EventArgs.TryGetValue("UserId", out var userIdObj) &&
                                int.TryParse(userIdObj?.ToString(), out int userId) &&
                                photoIdsObj is string photoIdsJson)
                            {
                                _logger.LogInformation($"Processing multiple photos for user ID: {userId}");
                                _logger.LogInformation("Photo IDs from event: " + photoIdsJson);

                                // Deserialize JSON array into List<int>
                                var photoIds = JsonConvert.DeserializeObject<List<int>>(photoIdsJson);
                                
                                // An empty array "[]" or the string "null" skips the processor and
                                // only logs a warning.
                                if (photoIds != null && photoIds.Any())
                                {
                                    _processor.RecognizeAndMapUserPhotos(photoIds, userId).Wait();
                                }
                                else
                                {
                                    _logger.LogWarning("No valid photo IDs found in the event data.");
                                }
                            }
                            else
                            {
                                _logger.LogWarning("StringUserPhotoIds or UserId is missing or invalid in the event data.");
                            }
                            break;

                        default:
                            // Unknown event names are logged and then finished, so they are
                            // dropped rather than retried.
                            _logger.LogWarning("Unknown event received: " + eventData.EventName);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing event.");
                // A processor failure leaves the message unfinished, so the consumer requeues it.
                if (ex is AggregateException) throw;
            }
        }

        // Reached on every path that does not return early or rethrow, acknowledging the message.
        message.Finish();
    }

    /// <summary>
    /// Required by NsqSharp's IHandler; it only logs the body and neither finishes nor requeues the
    /// message.
    /// </summary>
    public void LogFailedMessage(IMessage message)
    {
        var receivedMessage = Encoding.UTF8.GetString(message.Body);
        _logger.LogError("Failed Message: " + receivedMessage);
    }
}
