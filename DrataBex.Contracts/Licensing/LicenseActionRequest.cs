/*
 * Immutable positional record carrying a revision number and a reason for a license action.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseActionRequest(long Revision, string Reason);
