/*
 * Immutable activation payload built from client id and secret; InstallationSecret may be null.
 */
using System;

namespace DrataBex.Contracts.Licensing;

public sealed record LegacyLicenseActivationRequest(
    string ClientId,
    string ClientSecret,
    string InstallationId,
    string MachineName,
    string Version,
    string? InstallationSecret);
