/*
 * One entry of RecognizeUsersDBO.IdentifiedUsers: a face the recognition service matched to a
 * user.
 */
namespace IncidentReporter.DAL.Models;

public class IdentifiedUsersDBO
{
    public int UserId { get; set; }
    public double Score { get; set; }
    public string? Image { get; set; }
}
