/*
 * Immutable positional record returning a client's numeric id, client ID string and issued secret.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseIntegrationClientResult(int Id, string ClientId, string IssuedClientSecret);
