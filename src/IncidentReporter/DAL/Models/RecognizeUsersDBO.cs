namespace IncidentReporter.DAL.Models;

/// <summary>The face-recognition service's answer to a recognize request.</summary>
public class RecognizeUsersDBO
{
    public List<IdentifiedUsersDBO> IdentifiedUsers { get; set; } = new();

    /// <summary>Names of the face images that matched no registered user.</summary>
    public List<string> UnidentifiedUsers { get; set; } = new();
}
