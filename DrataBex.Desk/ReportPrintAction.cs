using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DrataBex.Contracts;
using DrataBex.Desk.Services;

namespace DrataBex.Desk;

/// <summary>
/// Chooses whether a report is previewed, saved as PDF or printed.
/// </summary>
internal enum ReportPrintAction
{
    Preview,
    SavePdf,
    Print
}
