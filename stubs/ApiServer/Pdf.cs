// Stand-in for the application service's report renderer, which is not rebuilt: a one-page PDF of
// plain text lines in Helvetica.
using System.Text;

namespace DrataBex.ApiServer;

public static class Pdf
{
    public static byte[] TextPage(string title, IEnumerable<string> lines)
    {
        var content = new StringBuilder("BT /F1 16 Tf 50 800 Td (" + Escape(title) + ") Tj /F1 10 Tf 0 -26 Td 14 TL\n");
        foreach (var line in lines.SelectMany(Wrap).Take(52)) content.Append('(').Append(Escape(line)).Append(") '\n");
        content.Append("ET");
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    private static IEnumerable<string> Wrap(string line)
    {
        for (var rest = line; ; rest = rest[95..])
        {
            if (rest.Length <= 95) { yield return rest; yield break; }
            yield return rest[..95];
        }
    }

    /// <summary>Characters outside Latin-1 become "?"; the middle dot and dashes are kept as such.</summary>
    private static string Escape(string text) =>
        new string(text.Replace("—", "-").Select(c => c > 255 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
