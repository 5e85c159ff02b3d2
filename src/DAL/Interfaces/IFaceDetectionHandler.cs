/*
 * Contract for handling one NSQ message passed in as an IMessage.
 */
using NsqSharp;

namespace JalbeRel.DAL.Interfaces
{
    public interface IFaceDetectionHandler
    {
        void HandleMessage(IMessage message);
    }
}
