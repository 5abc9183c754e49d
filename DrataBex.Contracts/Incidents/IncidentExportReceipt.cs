/*
 * Record carrying only a revision number, with no other fields.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportReceipt(long Revision);
