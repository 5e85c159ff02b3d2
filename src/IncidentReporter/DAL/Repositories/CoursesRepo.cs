/*
 * Batch attendance data in PostgreSQL through Dapper, one connection per call: each method opens
 * it through BaseRepo.OpenConnection, and the using declaration closes it on return. No
 * transaction spans calls, so rows written by separate calls, such as a participant and the face
 * rows that refer to it, are committed separately.
 */
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories;

public class CoursesRepo : BaseRepo
{
    public CoursesRepo(string connectionString) : base(connectionString)
    {
    }

    /// <summary>The batch, or null when there is none with that id.</summary>
    public CourseBatchesDBO? GetBatchDetailsByBatchId(int batchId)
    {
        using var connection = OpenConnection();
        return connection.QueryFirstOrDefault<CourseBatchesDBO>(
            "SELECT OrganisationId, GroupPhotoPath, ModifiedBy FROM CourseBatches WHERE Id = @batchId",
            new { batchId });
    }

    /// <summary>
    /// The user of the organisation whose active mapping points at the face-recognition user id,
    /// or null when none does.
    /// </summary>
    public int? GetTelmevoUserIdByFacemateUserId(int facemateUserId, int organisationId)
    {
        using var connection = OpenConnection();
        // The join on Users limits the match to the organisation, so a mapping whose user belongs
        // to another organisation gives null; with several matches the lowest user id wins.
        return connection.QueryFirstOrDefault<int?>(
            @"SELECT u.Id FROM UserFacemate f JOIN Users u ON u.Id = f.TelmevoUserId
              WHERE f.FacemateUserId = @facemateUserId AND f.Status = @status AND u.OrganisationId = @organisationId
              ORDER BY u.Id LIMIT 1",
            new { facemateUserId, organisationId, status = RecordStatus.Active });
    }

    public bool IsUserParticipantInBatch(int batchId, int userId, out int batchParticipantId)
    {
        using var connection = OpenConnection();
        int? id = connection.QueryFirstOrDefault<int?>(
            "SELECT Id FROM BatchParticipants WHERE BatchId = @batchId AND UserId = @userId ORDER BY Id LIMIT 1",
            new { batchId, userId });
        // No row gives false with batchParticipantId 0; duplicate rows give the lowest id.
        batchParticipantId = id ?? 0;
        return id.HasValue;
    }

    /// <summary>Inserts the participant and returns its new id.</summary>
    public int AddBatchParticipant(BatchParticipantsDBO participant)
    {
        using var connection = OpenConnection();
        return connection.ExecuteScalar<int>(
            @"INSERT INTO BatchParticipants (BatchId, UserId, BatchStatus, CreatedBy)
              VALUES (@BatchId, @UserId, @BatchStatus, @CreatedBy) RETURNING Id",
            participant);
    }

    public void InsertIntoBatchFaceRecognition(List<BatchFaceRecognitionDBO> faces)
    {
        using var connection = OpenConnection();
        // Dapper runs the INSERT once for each list item, each committed on its own, so a failure
        // part-way keeps the earlier rows; an empty list inserts nothing.
        connection.Execute(
            @"INSERT INTO BatchFaceRecognition (BatchId, BatchParticipantId, AnnotatedImagePath, IsRecognized, CreatedBy, CreatedOn)
              VALUES (@BatchId, @BatchParticipantId, @AnnotatedImagePath, @IsRecognized, @CreatedBy, @CreatedOn)",
            faces);
    }
}
