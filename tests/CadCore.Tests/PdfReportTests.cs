using System.Text;
using CadCore;

namespace CadCore.Tests;

public class PdfReportTests
{
    [Fact]
    public void Render_WritesPdfWithEmbeddedDejaVu()
    {
        var model = new PdfReport.ReportModel
        {
            Title = "Kural denetimi", DateStr = "2026-12-14", Total = 3, Pass = 1, Fail = 1, Empty = 1,
            Rows =
            {
                new() { Label = "Kapı sayısı", Status = "pass", Value = "2", Message = "Değer tamam" },
                new() { Label = "Duvar ışığı", Status = "fail", Value = "0", Message = "Kaldı: eksik" },
                new() { Label = "Etiket", Status = "empty", Value = "", Message = "boş" },
            },
        };
        var pdf = PdfReport.Render(model);
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("+DejaVu#20Sans", text);   // embedded subset
        Assert.Contains("/FontFile2", text);
        if (Environment.GetEnvironmentVariable("CADCORE_PDF_OUT") is { Length: > 0 } outPath) File.WriteAllBytes(outPath, pdf);
    }
}
