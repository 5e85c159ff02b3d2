/*
 * Sends message bodies that the handler must turn away through a handler whose processor only
 * records calls. The bodies are empty text, text that is not JSON, a missing event name, null
 * event arguments, an unknown event name, a BatchId that is a string, and an empty photo-id list.
 * Each must be finished exactly once and must never reach the processor.
 */
using JalbeRel.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace JalbeRel.Tests;

public class FaceDetectionHandlerTests
{
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{\"EventArgs\":[]}")]
    [InlineData("{\"EventName\":\"BATCH_GROUP_PHOTO_RECOGNITION\",\"EventArgs\":null}")]
    [InlineData("{\"EventName\":\"DELETE_EVERYTHING\",\"EventArgs\":[{\"Key\":\"BatchId\",\"Value\":1}]}")]
    [InlineData("{\"EventName\":\"BATCH_GROUP_PHOTO_RECOGNITION\",\"EventArgs\":[{\"Key\":\"BatchId\",\"Value\":\"x\"}]}")]
    [InlineData("{\"EventName\":\"RECOGNIZE_USER_PHOTOS\",\"EventArgs\":[{\"Key\":\"UserId\",\"Value\":5},{\"Key\":\"StringUserPhotoIds\",\"Value\":\"[]\"}]}")]
    public void RejectedMessageIsFinishedAndNotProcessed(string body)
    {
        var processor = new RecordingProcessor();
        var message = new FakeMessage(body);

        new FaceDetectionHandler(NullLogger<FaceDetectionHandler>.Instance, processor).HandleMessage(message);

        // One finish means the message is acknowledged and not left to be delivered again.
        Assert.Equal(1, message.Finished);
        Assert.Empty(processor.Calls);
    }
}
