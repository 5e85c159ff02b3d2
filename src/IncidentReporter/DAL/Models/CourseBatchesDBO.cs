/*
 * Columns CoursesRepo.GetBatchDetailsByBatchId selects from CourseBatches, matched to these
 * properties by name.
 */
namespace IncidentReporter.DAL.Models;

public class CourseBatchesDBO
{
    public int OrganisationId { get; set; }
    public string? GroupPhotoPath { get; set; }
    public int ModifiedBy { get; set; }
}
