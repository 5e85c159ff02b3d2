namespace IncidentReporter.DAL.Models;

/// <summary>The face-recognition service's answer to a register request.</summary>
public class RegisterUserFacemateDBO
{
    public int UserId { get; set; }
}
