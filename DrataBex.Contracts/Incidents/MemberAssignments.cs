using System.Linq;

namespace DrataBex.Contracts.Incidents;

/// <summary>
/// The shared lists of member assignments per category. The api and the client both pull from
/// here.
/// </summary>
public static class MemberAssignments
{
    /// <summary>
    /// Static fields initialize in declaration order, so this array and Command must stay above
    /// Values, or Concat would get null.
    /// </summary>
    public static readonly string[] Operations =
    {
        // "RIT" is the Rapid Intervention Team.
        "RIT", "Interior Operations", "Exterior Operations", "Support",
        "Medical/EMT", "Traffic Control/Fire Police", "Water Supply",
    };

    /// <summary>
    /// Includes "Operations" as a command role, separate from the Operations group list.
    /// </summary>
    public static readonly string[] Command =
    {
        "Incident Commander", "Public Information Officer", "Liaison Officer", "Safety Officer",
        "Operations", "Water Supply Officers", "Planning Officer", "Logistics Section",
        "Finance/Admin Officer",
    };

    /// <summary>Every assignable value: the operations groups, then "Command", then the command
    /// roles.</summary>
    public static readonly string[] Values = Operations.Concat(new[] { "Command" }).Concat(Command).ToArray();

    /// <summary>No list is valid; a list is valid when every entry is one of Values.</summary>
    public static bool Valid(string[]? assignments) =>
        assignments is null || assignments.All(Values.Contains);
}
