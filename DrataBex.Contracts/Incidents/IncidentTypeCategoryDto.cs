/*
 * Carries one incident type string alongside its category string.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record IncidentTypeCategoryDto(string IncidentType, string Category);
