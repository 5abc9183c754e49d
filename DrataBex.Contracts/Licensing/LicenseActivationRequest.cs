/*
 * Key-based activation payload; unlike the legacy form, InstallationSecret is required, not
 * nullable.
 */
using System;

namespace DrataBex.Contracts.Licensing;

public sealed record LicenseActivationRequest(
    string LicenseKey,
    string InstallationId,
    string MachineName,
    string Version,
    string InstallationSecret);
