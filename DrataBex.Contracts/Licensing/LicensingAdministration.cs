namespace DrataBex.Contracts.Licensing;

/// <summary>
/// PUBLIC-API to encode a complete desired license together with the newly minted client secret.
/// The request is transport-only and secret-bearing; parsing happens at the server boundary.
/// </summary>
public sealed class LicenseSaveRequest
{
    /// <summary>Immutable target client; zero creates a new client from ClientId/ClientSecret.</summary>
    public int ApiClientId { get; set; }
    /// <summary>Agency owner for the target client and payment anchor.</summary>
    public int AgencyId { get; set; }
    /// <summary>Customer label shown to administration and placed into reports.</summary>
    public string CustomerName { get; set; } = "";
    /// <summary>Immutable external api_clients.client_id.</summary>
    public string ClientId { get; set; } = "";
    /// <summary>Optional newly minted client secret; required when creating a client.</summary>
    public string? ClientSecret { get; set; }
    /// <summary>Complete accepted scope list; defaults to all known v1 scopes for new clients.</summary>
    public string[] AllowedScopes { get; set; } = [
        "service.poll",
        "report.access",
        "device-settings.read",
        "device-settings.write",
        "display.read",
        "kiosk.commands",
        "call.ingest"];
    /// <summary>Preferred Agency; must equal <see cref="AgencyId"/>.</summary>
    public int PreferredAgencyId { get; set; }
    /// <summary>One of Trial, Monthly, Annual, or Perpetual.</summary>
    public string TermType { get; set; } = "Annual";
    /// <summary>Installation slots; a canonical client occupies one first heartbeat fingerprint.</summary>
    public int InstallationLimit { get; set; } = 1;
    /// <summary>Initial or effective start. Omit to preserve the stored start on update.</summary>
    public DateTime? StartsAtUtc { get; set; }
    /// <summary>Paid commitment end. Omit for perpetual/open-ended terms.</summary>
    public DateTime? PaidThroughUtc { get; set; }
    /// <summary>Enabled or Disabled. Abandoned rows are DBA/reclaim controlled, never arbitrary edits.</summary>
    public string Status { get; set; } = "Enabled";
    /// <summary>Existing activation revision. Creates must submit zero; updates submit latest revision.</summary>
    public long Revision { get; set; }
    /// <summary>Complete known-feature grant states to persist.</summary>
    public LicenseEntitlementSaveRequest[] Entitlements { get; set; } = [];
    /// <summary>Required human reason.</summary>
    public string Reason { get; set; } = "";
}

/// <summary>The exact desired enable/end state for one currently known catalog feature.</summary>
/// <param name="FeatureCode">Trusted catalog code; unknown or hidden codes fail without mutation.</param>
/// <param name="IsEnabled">True grants; false disables while preserving history.</param>
/// <param name="EndsAtUtc">Optional per-grant expiration.</param>
public sealed record LicenseEntitlementSaveRequest(
    string FeatureCode,
    bool IsEnabled,
    DateTime? EndsAtUtc = null);

/// <summary>PUBLIC-API body that replaces the commitment and requires the current optimistic revision.</summary>
public sealed record LicenseRenewRequest(
    DateTime? PaidThroughUtc,
    long Revision,
    string Reason);
