namespace IncidentReporter.DAL.Models;

/// <summary>Stored as an integer in UserFacemate.Status.</summary>
public enum RecordStatus
{
    Active
}
