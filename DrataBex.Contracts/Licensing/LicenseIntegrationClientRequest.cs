/*
 * Immutable positional record naming a client ID with a revision number and a reason.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseIntegrationClientRequest(string ClientId, long Revision, string Reason);
