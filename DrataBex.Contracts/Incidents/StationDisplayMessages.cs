/*
 * Data shapes for station messages: a stored message, a save request, and what a station display
 * receives.
 */
namespace DrataBex.Contracts.Incidents;

using System;

public sealed record StationMessageDto(
    long Id,
    int StationId,
    string Title,
    string BodyHtml,
    DateTimeOffset StartAtUtc,
    DateTimeOffset? EndAtUtc,
    bool IsEnabled,
    long Revision);

/// <summary>
/// Unless given, IsEnabled defaults to true and Revision to zero.
/// </summary>
public sealed record StationMessageSaveRequest(
    int StationId,
    string Title,
    string BodyHtml,
    DateTimeOffset StartAtUtc,
    DateTimeOffset? EndAtUtc,
    bool IsEnabled = true,
    long Revision = 0);

public sealed record StationDisplayMessages(
    bool HasActiveCall,
    StationMessageDto[] Messages);
