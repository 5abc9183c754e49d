/*
 * Groups one agency's id and name with an array of department ids.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseCoverageDto(
    int AgencyId,
    string AgencyName,
    int[] DepartmentIds);
