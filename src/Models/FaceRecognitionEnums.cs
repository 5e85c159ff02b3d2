/*
 * Event names; the handler matches EventName against these member names using nameof.
 */
namespace JalbeRel.Models;

public enum FaceRecognitionEnums
{
    BATCH_GROUP_PHOTO_RECOGNITION,
    RECOGNIZE_USER_PHOTOS
}
