/*
 * Runs face recognition on stored photos and writes the results to the database. For a course
 * batch, it reads the batch's group photo and sends it to the recognition helper. Each identified
 * face is mapped to a local user through the courses repository, and that user is added as an
 * accepted participant if not already one. The three resulting row lists (existing participants,
 * newly added participants, unidentified faces) are then inserted separately. For a user's own
 * photos, it first tries recognition to reuse a matching face-service user id, registers every
 * photo under that id or under a newly created one, and upserts the user-to-id mapping whenever
 * the id changes.
 */
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using JalbeRel.DAL.Interfaces;
using JalbeRel.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalbeRel.DAL
{
    /// <summary>
    /// Holds only read-only configuration; repositories are created inside each public method from
    /// the stored connection string.
    /// </summary>
    public class FaceDetectionProcessor : IFaceDetectionProcessor
    {
        private readonly FaceRecognitionHelper _faceHelper;
        private readonly ILogger<FaceDetectionProcessor> _logger;
        private readonly string _connectionString;
        private readonly string _imageBaseFolder;
        /// <summary>
        /// Lowest recognition score accepted when matching a user's own photo to an existing
        /// face-service user.
        /// </summary>
        private readonly double _minMatchScore;
        public FaceDetectionProcessor(FaceRecognitionHelper faceHelper, ILogger<FaceDetectionProcessor> logger, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _faceHelper = faceHelper;
            _logger = logger;
            // Construction fails with an exception when the connection string is absent, so every
            // later repository call can rely on it.
            _connectionString = configuration.GetConnectionString("IncidentReporterDB") ?? throw new ArgumentNullException("Database connection string is missing.");
            // An empty base folder makes Path.Combine return the stored relative path unchanged.
            _imageBaseFolder = configuration["ImageStorage:API_BASE_FOLDER"] ?? string.Empty;
            // Parsed with the invariant culture so "0.75" reads the same on any server locale; a
            // missing or unparsable value gives 0, which rejects only negative scores.
            _minMatchScore = double.TryParse(configuration["FaceRecognition:MinMatchScore"], NumberStyles.Float, CultureInfo.InvariantCulture, out var minScore)
                ? minScore
                : 0d;
        }

        /// <summary>
        /// The batch's ModifiedBy value becomes the creator of every row and participant this
        /// method writes.
        /// </summary>
        public async Task RecogniseFacesFromGroupPhotoByBatchId(int batchId)
        {
            // Fetch batch details to get course ID
            CoursesRepo courseRepo = new CoursesRepo(_connectionString);
            _logger.LogInformation($"Fetching batch details of batch Id: {batchId}");
            CourseBatchesDBO courseBatch = courseRepo.GetBatchDetailsByBatchId(batchId);

            // A missing batch and a batch without a group photo both end here without writing
            // anything.
            if (courseBatch?.GroupPhotoPath == null)
            {
                _logger.LogInformation($"Group Photo is not present");
                return;
            }
            _logger.LogInformation($"Fetching full path of group photo");
            string groupPhotoPath = Path.Combine(_imageBaseFolder, courseBatch.GroupPhotoPath);

            // Call face recognition API
            _logger.LogInformation($"Recognizing faces from group photo");
            string recognizedUsersJson = await _faceHelper.RecognizeFacesAsync(groupPhotoPath);
            // A blank response, or JSON that deserializes to null, becomes a new empty result
            // object rather than null.
            var recognizedUsers = string.IsNullOrWhiteSpace(recognizedUsersJson) ? new RecognizeUsersDBO() : JsonConvert.DeserializeObject<RecognizeUsersDBO>(recognizedUsersJson) ?? new RecognizeUsersDBO();

            if (recognizedUsers.IdentifiedUsers.Count == 0 && recognizedUsers.UnidentifiedUsers.Count == 0)
            {
                _logger.LogInformation($"Cannot recognize anyone from group photo");
                return;
            }

            // Identified faces go into one of the first two lists, depending on whether the user
            // was already in the batch. Unidentified faces go into the third.
            List<BatchFaceRecognitionDBO> recognizedFacesAsParticipants = new(), recognizedFacesAsNonParticipants = new(), unrecognizedFaces = new();

            // Process recognized users
            foreach (var recognizedUser in recognizedUsers.IdentifiedUsers)
            {
                _logger.LogInformation($"Process recognized photos");
                // Awaited one at a time; the helper appends at most one row to the participant or
                // non-participant list, and none for users it skips.
                await ProcessRecognizedUserAsync(batchId, courseBatch, recognizedUser, courseRepo, recognizedFacesAsParticipants, recognizedFacesAsNonParticipants);
            }

            // Collect unrecognized faces
            foreach (var unrecognizedFace in recognizedUsers.UnidentifiedUsers)
            {
                _logger.LogInformation($"Process unrecognized photos");
                string croppedImagePath = await _faceHelper.GetImageAsync(unrecognizedFace);
                // Unidentified faces keep no participant link and are flagged as not recognized,
                // but their cropped image is still stored.
                unrecognizedFaces.Add(CreateBatchFaceRecognition(batchId, courseBatch.ModifiedBy, null, croppedImagePath, false));
            }

            // Bulk insert all the recognized photos in a batch
            _logger.LogInformation($"Bulk insert all the uncropped photos");
            // Rows are written only after every face is processed, so an exception in the loops
            // leaves no face rows inserted. Participants added earlier in the loop stay in place.
            InsertBatchFaceRecognition(courseRepo, recognizedFacesAsParticipants, recognizedFacesAsNonParticipants, unrecognizedFaces);

            _logger.LogInformation("Successfully recognized faces from group photo");
        }

        /// <summary>
        /// Maps one identified face to a local user and records it. Faces with no image or no local
        /// mapping are skipped silently.
        /// </summary>
        private async Task ProcessRecognizedUserAsync(int batchId, CourseBatchesDBO batchDetails, IdentifiedUsersDBO recognizedUser, CoursesRepo courseRepo, List<BatchFaceRecognitionDBO> participants, List<BatchFaceRecognitionDBO> nonParticipants)
        {
            // Get TELMEVO user ID from Facemate user ID
            _logger.LogInformation("Fetching telmevo user id from facemate user id");
            // The lookup runs before the null checks below and passes 0 in place of a missing id,
            // so it is called even when the method then throws.
            int? telmevoUserId = courseRepo.GetTelmevoUserIdByFacemateUserId(recognizedUser?.UserId ?? 0, batchDetails?.OrganisationId ?? 0);

            if (batchDetails == null)
                throw new ArgumentNullException(nameof(batchDetails));

            if (recognizedUser == null)
                throw new ArgumentNullException(nameof(recognizedUser));

            // Returns before any download or participant insert, so the face leaves no trace.
            if (recognizedUser.Image == null)
            {
                _logger.LogWarning("Recognized user image is null. Skipping.");
                return;
            }                

            // A face-service user with no local mapping in this organisation is dropped.
            if (telmevoUserId == null)
                return;

            _logger.LogInformation("Download the cropped image");
            // The image is fetched only after the user is known to map locally.
            string croppedImagePath = await _faceHelper.GetImageAsync(recognizedUser.Image);

            // Check if user is already a participant in the batch
            if (courseRepo.IsUserParticipantInBatch(batchId, telmevoUserId.Value, out int batchParticipantId))
            {
                participants.Add(CreateBatchFaceRecognition(batchId, batchDetails.ModifiedBy, batchParticipantId, croppedImagePath, true));
            }
            else
            {
                // Add user as a batch participant
                _logger.LogInformation($"Creating user id: {telmevoUserId} as participant of the batch");
                // The id returned for the new participant row is what links the face row to the
                // participant.
                int insertedParticipantId = courseRepo.AddBatchParticipant(new BatchParticipantsDBO
                {
                    BatchId = batchId,
                    CreatedBy = batchDetails.ModifiedBy,
                    BatchStatus = BatchStatus.Accepted,
                    UserId = telmevoUserId
                });
                nonParticipants.Add(CreateBatchFaceRecognition(batchId, batchDetails.ModifiedBy, insertedParticipantId, croppedImagePath, true));
            }
        }

        /// <summary>
        /// Shared by both recognized and unrecognized faces; the creation time is taken in UTC at
        /// the moment the row object is built.
        /// </summary>
        private BatchFaceRecognitionDBO CreateBatchFaceRecognition(int batchId, int createdBy, int? batchParticipantId, string imagePath, bool isRecognized)
        {
            return new BatchFaceRecognitionDBO
            {
                BatchId = batchId,
                CreatedOn = DateTime.UtcNow,
                CreatedBy = createdBy,
                BatchParticipantId = batchParticipantId,
                AnnotatedImagePath = imagePath,
                IsRecognized = isRecognized
            };
        }

        /// <summary>
        /// Each non-empty list is sent in its own repository call, in this order; empty lists cause
        /// no call.
        /// </summary>
        private void InsertBatchFaceRecognition(CoursesRepo courseRepo, List<BatchFaceRecognitionDBO> participants, List<BatchFaceRecognitionDBO> nonParticipants, List<BatchFaceRecognitionDBO> unrecognized)
        {
            _logger.LogInformation("Insert all the recognized, unrecognized data into batch face recognition table");
            if (participants.Any()) courseRepo.InsertIntoBatchFaceRecognition(participants);
            if (nonParticipants.Any()) courseRepo.InsertIntoBatchFaceRecognition(nonParticipants);
            if (unrecognized.Any()) courseRepo.InsertIntoBatchFaceRecognition(unrecognized);
        }

        /// <summary>
        /// Registers each selected photo of one user with the face service and keeps the local
        /// mapping to the face-service user id current.
        /// </summary>
        public async Task RecognizeAndMapUserPhotos(List<int> userPhotoIds, int userId)
        {
            _logger.LogInformation($"RecognizeAndMapUserPhotos called with UserId: {userId}, UserPhotoIds: {JsonConvert.SerializeObject(userPhotoIds)}");
            // Get user photos from the database
            UsersRepo userRepo = new(_connectionString);

            _logger.LogInformation("Fetch user photos & display name once (Avoid repeated DB calls)");
            // Photos are fetched by the given ids together with the user id.
            List<UserMultiplePhotosDBO> userPhotos = userRepo.GetUserPhotosByUserPhotoIds(userPhotoIds, userId);
            string userDisplayName = userRepo.GetUserDisplayName(userId);
            _logger.LogInformation($"Fetched {userPhotos.Count} user photos for UserId: {userId}, UserDisplayName: {userDisplayName}");

            if (!userPhotos.Any())
            {
                _logger.LogInformation($"Photos are not present for user id: {userId}");
                return;
            }

            // The current mapping is read so the loop can tell when the id actually changes.
            userRepo.GetUserFacemateIdByUserId(userId, out int currentFacemateUserId);
            _logger.LogInformation($"Existing Facemate mapping for UserId: {userId} -> FacemateUserId: {currentFacemateUserId}");

            AttendanceRepo attendanceRepo = new(_connectionString);
            // Zero means no face-service id has been resolved yet. Recognition runs only while it
            // is zero: normally on the first photo, and again after a new registration returned no
            // id.
            int facemateUserId = 0;

            // Process each photo only once
            foreach (var userPhoto in userPhotos)
            {
                _logger.LogInformation($"Fetching the path of the user's image (UserId: {userId})");
                string fullImagePath = Path.Combine(_imageBaseFolder, userPhoto.UserImagePath);
                _logger.LogInformation($"Full image path for photo (UserId: {userId}): {fullImagePath}");

                if (facemateUserId == 0)
                {
                    // Null means the recognition call itself failed. The whole method stops,
                    // leaving later photos unprocessed, rather than risk registering a second
                    // face-service user.
                    int? recognizedFacemateUserId = await RecognizeFacemateUserIdAsync(fullImagePath, userId, attendanceRepo);
                    if (recognizedFacemateUserId == null)
                    {
                        _logger.LogError($"Face recognition failed for UserId: {userId}. Skipping registration to avoid creating a duplicate Facemate user");
                        return;
                    }

                    facemateUserId = recognizedFacemateUserId.Value;
                }

                // Register user face only if facemateUserId is empty
                if (facemateUserId > 0)
                {
                    _logger.LogInformation($"Adding photo to the existing Facemate user (UserId: {userId}, FacemateUserId: {facemateUserId})");
                    // For example, if the first photo matched id 42, every later photo is added to
                    // 42 without further recognition.
                    string regExistingUserJson = await _faceHelper.RegisterFaceAsync(fullImagePath, userDisplayName, facemateUserId);
                    _logger.LogInformation($"Response from RegisterFaceAsync for existing user (UserId: {userId}, FacemateUserId: {facemateUserId}): {regExistingUserJson}");
                }
                else
                {
                    _logger.LogInformation($"Face not recognized. Registering a new Facemate user for UserId: {userId}");
                    string registeredFaceAsNewUserJson = await _faceHelper.RegisterFaceAsync(fullImagePath, userDisplayName);
                    _logger.LogInformation($"Response from RegisterFaceAsync for new user (UserId: {userId}): {registeredFaceAsNewUserJson}");
                    // A blank response or one without an id leaves the id at 0, so the next photo
                    // triggers recognition again.
                    RegisterUserFacemateDBO? resFaceMateRegisterUser = string.IsNullOrWhiteSpace(registeredFaceAsNewUserJson) ? null : JsonConvert.DeserializeObject<RegisterUserFacemateDBO>(registeredFaceAsNewUserJson);
                    facemateUserId = resFaceMateRegisterUser?.UserId ?? 0;
                }

                // Example: the stored mapping is 0 and registration returns 57, so the mapping is
                // upserted once. Later photos also resolve to 57 and match the updated local copy,
                // so they skip the upsert.
                if (facemateUserId > 0 && facemateUserId != currentFacemateUserId)
                {
                    _logger.LogInformation($"Replacing Facemate mapping for UserId: {userId} from {currentFacemateUserId} to {facemateUserId}");
                    userRepo.UpsertUserFacemateId(new UserFacemateDBO
                    {
                        TelmevoUserId = userId,
                        FacemateUserId = facemateUserId,
                        CreatedBy = userPhoto.CreatedBy,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = userPhoto.CreatedBy,
                        ModifiedOn = DateTime.UtcNow,
                        Status = RecordStatus.Active
                    });
                    currentFacemateUserId = facemateUserId;
                }
            }

            _logger.LogInformation("Processed multiple photos of {UserDisplayName}. Facemate user id: {FacemateUserId}", userDisplayName, facemateUserId);
        }

        /// <summary>
        /// Returns null when the recognition response is blank. It returns 0 when no usable match
        /// exists, which makes the caller register a new user, and the matched id otherwise.
        /// </summary>
        private async Task<int?> RecognizeFacemateUserIdAsync(string fullImagePath, int userId, AttendanceRepo attendanceRepo)
        {
            _logger.LogInformation($"Recognizing face before registration (UserId: {userId})");
            string recognizedUsersJson = await _faceHelper.RecognizeFacesAsync(fullImagePath);
            if (string.IsNullOrWhiteSpace(recognizedUsersJson))
                return null;

            RecognizeUsersDBO? recognizedUsers = JsonConvert.DeserializeObject<RecognizeUsersDBO>(recognizedUsersJson);
            // Keeps only positive ids and picks the highest score; an absent identified list gives
            // null here.
            IdentifiedUsersDBO? recognizedUser = recognizedUsers?.IdentifiedUsers?
                .Where(u => u.UserId > 0)
                .OrderByDescending(u => u.Score)
                .FirstOrDefault();
            if (recognizedUser == null)
            {
                _logger.LogInformation($"No registered Facemate user matched the photo (UserId: {userId})");
                return 0;
            }

            // With a threshold of 0.6, a best score of 0.55 is rejected and the photo is
            // registered as a new user.
            if (recognizedUser.Score < _minMatchScore)
            {
                _logger.LogWarning($"Facemate match {recognizedUser.UserId} for UserId: {userId} ignored. Score {recognizedUser.Score} is below {_minMatchScore}");
                return 0;
            }

            int? mappedTelmevoUserId = attendanceRepo.GetTelmevoUserIdByFacemateUserId(recognizedUser.UserId);
            // A match already mapped to a different local user is refused, so one face-service id
            // never gets tied to two local users through this path. A match with no mapping yet is
            // accepted.
            if (mappedTelmevoUserId.HasValue && mappedTelmevoUserId.Value != userId)
            {
                _logger.LogWarning($"Facemate user {recognizedUser.UserId} matched for UserId: {userId} is mapped to UserId: {mappedTelmevoUserId}. Ignoring the match");
                return 0;
            }

            _logger.LogInformation($"Photo of UserId: {userId} recognized as FacemateUserId: {recognizedUser.UserId} (Score: {recognizedUser.Score})");
            return recognizedUser.UserId;
        }
    }
}
