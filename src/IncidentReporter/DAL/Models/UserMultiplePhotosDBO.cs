/*
 * A user image path and its creator's id; UserImagePath starts empty rather than null.
 */
namespace IncidentReporter.DAL.Models;

public class UserMultiplePhotosDBO
{
    public string UserImagePath { get; set; } = string.Empty;
    public int CreatedBy { get; set; }
}
