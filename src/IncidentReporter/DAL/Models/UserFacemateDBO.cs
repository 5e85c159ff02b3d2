namespace IncidentReporter.DAL.Models;

/// <summary>Maps a user to their user id in the face-recognition service; one row a user.</summary>
public class UserFacemateDBO
{
    public int TelmevoUserId { get; set; }
    public int FacemateUserId { get; set; }
    public RecordStatus Status { get; set; }
    public int CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; }
    public int ModifiedBy { get; set; }
    public DateTime ModifiedOn { get; set; }
}
