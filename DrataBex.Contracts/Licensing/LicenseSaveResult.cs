/*
 * Immutable positional record pairing a LicenseAdminDto with an issued license key and client
 * secret.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseSaveResult(LicenseAdminDto License, string IssuedLicenseKey, string IssuedClientSecret);
