/*
 * Record of a sign-in outcome: a status, with every other field optional, defaulting to null.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record MemberSignInResult(string Status, string? Proof = null, long? MemberId = null, string? Isn = null, string? Name = null);
