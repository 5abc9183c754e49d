namespace DrataBex.Contracts.Incidents;

/// <summary>
/// A handheld member's sign-in: the ISN with a PIN, or an RFID tag read, plus a new PIN and its
/// confirmation when a member sets one. Every field is optional.
/// </summary>
public sealed record MemberSignInRequest(string? Isn = null, string? Pin = null, string? Rfid = null, string? NewPin = null, string? ConfirmPin = null);
