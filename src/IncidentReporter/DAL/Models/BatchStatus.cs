namespace IncidentReporter.DAL.Models;

/// <summary>Stored as an integer in BatchParticipants.BatchStatus.</summary>
public enum BatchStatus
{
    Accepted
}
