/*
 * Immutable positional record combining a license's client, scopes, status, revision, entitlements
 * and UTC start time; System supplies DateTime.
 */
using System;

namespace DrataBex.Contracts.Licensing;

public sealed record LicenseAdminDto(long Id, int ApiClientId, int AgencyId, string ClientId, string[] AllowedScopes, string Status, long Revision, bool IsGrandfathered, LicenseStatusDto License, LicenseEntitlementSaveRequest[] Entitlements, DateTime StartsAtUtc);
