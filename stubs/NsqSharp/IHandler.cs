// Replacement for the NsqSharp client library (see Consumer.cs): what the consumer calls for each
// message it receives.
namespace NsqSharp;

public interface IHandler
{
    void HandleMessage(IMessage message);

    void LogFailedMessage(IMessage message);
}
