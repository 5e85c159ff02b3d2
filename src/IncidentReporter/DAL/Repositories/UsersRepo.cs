/*
 * Reads a user's photos, display name and face-recognition mapping from PostgreSQL through Dapper,
 * and writes that mapping. Each method opens its own connection through BaseRepo and disposes it
 * on return, so no state is shared and calls need no order.
 */
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories;

public class UsersRepo : BaseRepo
{
    public UsersRepo(string connectionString) : base(connectionString)
    {
    }

    /// <summary>The user's photos among the given ids; photos of other users are left out.</summary>
    public List<UserMultiplePhotosDBO> GetUserPhotosByUserPhotoIds(List<int> userPhotoIds, int userId)
    {
        using var connection = OpenConnection();
        // The list is passed as an array so Npgsql binds it as a PostgreSQL array for ANY; an
        // empty list matches no rows.
        return connection.Query<UserMultiplePhotosDBO>(
            "SELECT UserImagePath, CreatedBy FROM UserMultiplePhotos WHERE UserId = @userId AND Id = ANY(@userPhotoIds) ORDER BY Id",
            new { userId, userPhotoIds = userPhotoIds.ToArray() }).AsList();
    }

    public string? GetUserDisplayName(int userId)
    {
        using var connection = OpenConnection();
        // Null both when no user has the id and when the stored name is null.
        return connection.QueryFirstOrDefault<string>("SELECT DisplayName FROM Users WHERE Id = @userId", new { userId });
    }

    /// <summary>The face-recognition user id of the user's active mapping, 0 when there is none.</summary>
    public void GetUserFacemateIdByUserId(int userId, out int facemateUserId)
    {
        using var connection = OpenConnection();
        // Reading int? makes a missing row null, which ?? turns into 0.
        facemateUserId = connection.QueryFirstOrDefault<int?>(
            "SELECT FacemateUserId FROM UserFacemate WHERE TelmevoUserId = @userId AND Status = @status",
            new { userId, status = RecordStatus.Active }) ?? 0;
    }

    /// <summary>Inserts the user's mapping, or replaces the one the user already has.</summary>
    public void UpsertUserFacemateId(UserFacemateDBO mapping)
    {
        using var connection = OpenConnection();
        // On a conflict with an existing TelmevoUserId, CreatedBy and CreatedOn keep their first
        // values.
        connection.Execute(
            @"INSERT INTO UserFacemate (TelmevoUserId, FacemateUserId, Status, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn)
              VALUES (@TelmevoUserId, @FacemateUserId, @Status, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn)
              ON CONFLICT (TelmevoUserId) DO UPDATE SET FacemateUserId = EXCLUDED.FacemateUserId, Status = EXCLUDED.Status,
                  ModifiedBy = EXCLUDED.ModifiedBy, ModifiedOn = EXCLUDED.ModifiedOn",
            mapping);
    }
}
