/*
 * Defines the messages between a desktop client and the server: a check-in carrying the applied
 * settings version, a control reply with settings and an optional update request, an
 * acknowledgement of that request, and an agency summary.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record DesktopCheckIn(string DeviceId, string MachineName, string Version, long AppliedSettingsVersion);
public sealed record DesktopControlDto(DesktopManagedSettings Settings, long SettingsVersion, string? UpdateRequestId);
public sealed record DesktopUpdateAck(string RequestId, string Status, string? Message);
public sealed record DesktopAgencyDto(int Id, string Name, bool HasOpenIncidents, int OpenIncidentCount = 0, string? Prefix = null);
