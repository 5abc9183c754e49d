/*
 * Names three report output choices: preview, saving a PDF, printing.
 */
namespace DrataBex.Desk;

internal enum ReportPrintAction
{
    Preview,
    SavePdf,
    Print
}
