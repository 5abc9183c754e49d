/*
 * Pairs an access token and its expiry values with license status.
 */
using System;

namespace DrataBex.Contracts.Licensing;

public sealed record LicenseAuthenticationDto(
    string AccessToken,
    int ExpiresIn,
    DateTime ExpiresAtUtc,
    LicenseStatusDto License);
