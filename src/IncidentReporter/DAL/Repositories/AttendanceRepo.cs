using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories;

public class AttendanceRepo : BaseRepo
{
    public AttendanceRepo(string connectionString) : base(connectionString)
    {
    }

    /// <summary>
    /// The user, in any organisation, whose active mapping points at the face-recognition user
    /// id, or null when none does.
    /// </summary>
    public int? GetTelmevoUserIdByFacemateUserId(int facemateUserId)
    {
        using var connection = OpenConnection();
        return connection.QueryFirstOrDefault<int?>(
            "SELECT TelmevoUserId FROM UserFacemate WHERE FacemateUserId = @facemateUserId AND Status = @status ORDER BY TelmevoUserId LIMIT 1",
            new { facemateUserId, status = RecordStatus.Active });
    }
}
