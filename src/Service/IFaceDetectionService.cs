/*
 * Start/stop contract that the Topshelf host calls on the face detection service.
 */
namespace JalbeRel.Service;

public interface IFaceDetectionService
{
    void Start();

    void Stop();
}
