/*
 * Defines the allowed apparatus assignment values and the role shown for each seat. A stored value
 * is a group path joined to an item by Value and checked against the table by IsValid.
 */
using System.Linq;

namespace DrataBex.Contracts.Incidents;

public static class EquipmentAssignments
{
    /// <summary>
    /// Traffic Control appears under several groups, so the group path is what keeps those values
    /// distinct; an empty group gives the bare item.
    /// </summary>
    public static readonly (string Group, string[] Values)[] Groups =
    [
        ("", ["Cancelled Enroute"]),
        ("Scene / Engine/RP", ["First Due", "Second Due", "MVC/Extrication", "Traffic Control", "RIT"]),
        ("Scene / Tanker/TP", ["Primary Water Supply Scene", "Tanker Shuttle", "Traffic Control"]),
        ("Scene / Other", ["Traffic Control", "Scene Support"]),
        ("Water Supply", ["Tanker Shuttle", "Fill Site"]),
        ("", ["Traffic Control"])
    ];

    public static string Value(string group, string value) =>
        group.Length == 0 ? value : group + " / " + value;

    /// <summary>
    /// Blank or null counts as valid; any other text must exactly match a composed value such as
    /// "Scene / Engine/RP / RIT".
    /// </summary>
    public static bool IsValid(string? value) =>
        string.IsNullOrWhiteSpace(value) || Groups.Any(g => g.Values.Any(v => Value(g.Group, v) == value));

    /// <summary>
    /// Capacity 1 makes the seat Chief whatever its number, so SeatLabel(2, 5) gives "Seat 2 ·
    /// Officer" but SeatLabel(2, 1) gives "Seat 2 · Chief".
    /// </summary>
    public static string SeatRole(int seat, int capacity) =>
        capacity == 1 ? "Chief" :
        seat == 1 ? "Driver" :
        seat == 2 ? "Officer" : "Crew";

    public static string SeatLabel(int seat, int capacity) =>
        $"Seat {seat} · {SeatRole(seat, capacity)}";
}
