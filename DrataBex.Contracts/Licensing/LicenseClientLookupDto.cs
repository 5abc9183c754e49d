/*
 * Immutable positional record describing a client with ids, agency, name, enabled flag and scopes.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseClientLookupDto(int Id, int AgencyId, string ClientId, string Name, bool IsEnabled, string[] AllowedScopes);
