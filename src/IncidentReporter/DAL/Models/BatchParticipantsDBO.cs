/*
 * One BatchParticipants row as inserted by CoursesRepo.AddBatchParticipant, whose SQL names each
 * property.
 */
namespace IncidentReporter.DAL.Models;

public class BatchParticipantsDBO
{
    public int BatchId { get; set; }
    public int? UserId { get; set; }
    public BatchStatus BatchStatus { get; set; }
    public int CreatedBy { get; set; }
}
