/*
 * One BatchFaceRecognition row as inserted by CoursesRepo.InsertIntoBatchFaceRecognition, whose
 * SQL binds each property by its name.
 */
namespace IncidentReporter.DAL.Models;

public class BatchFaceRecognitionDBO
{
    public int BatchId { get; set; }
    public int? BatchParticipantId { get; set; }
    public string? AnnotatedImagePath { get; set; }
    public bool IsRecognized { get; set; }
    public int CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; }
}
