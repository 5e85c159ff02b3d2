using Npgsql;

namespace IncidentReporter.DAL;

/// <summary>
/// What the repositories share: a PostgreSQL connection opened from the given connection string.
/// </summary>
public abstract class BaseRepo
{
    private readonly string _connectionString;

    protected BaseRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    protected NpgsqlConnection OpenConnection()
    {
        var connection = new NpgsqlConnection(_connectionString);
        connection.Open();
        return connection;
    }
}
