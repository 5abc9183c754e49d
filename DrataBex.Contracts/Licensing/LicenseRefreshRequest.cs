/*
 * Refresh payload for an existing activation; Version is optional and defaults to null.
 */
using System;

namespace DrataBex.Contracts.Licensing;

public sealed record LicenseRefreshRequest(
    long ActivationId,
    string InstallationId,
    string InstallationSecret,
    string? Version = null);
