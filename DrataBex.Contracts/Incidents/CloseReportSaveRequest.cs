/*
 * Carries a close report and revision number; the change reason, submitter and proof default to
 * null.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record CloseReportSaveRequest(
    CloseReportData Report,
    long Revision,
    string ChangeReason = null,
    string SubmittedByIsn = null,
    string MemberProof = null);
