/*
 * Asynchronous face-recognition operations, either for a batch id or for a list of one user's
 * photo ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalbeRel.DAL.Interfaces
{
    public interface IFaceDetectionProcessor
    {
        Task RecogniseFacesFromGroupPhotoByBatchId(int batchId);
        Task RecognizeAndMapUserPhotos(List<int> userPhotoIds, int userId);
    }
}
