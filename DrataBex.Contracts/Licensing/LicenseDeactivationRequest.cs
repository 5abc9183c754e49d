/*
 * Names the activation to end by its id, installation id and secret.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseDeactivationRequest(
    long ActivationId,
    string InstallationId,
    string InstallationSecret);
