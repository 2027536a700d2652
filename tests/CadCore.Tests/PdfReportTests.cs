/*
 * Checks the PDF writer's raw output. The rule-check report embeds DejaVu Sans subsets with
 * Identity-H encoding. The takeoff report lays out an A4 landscape page with or without prices,
 * and FormatTr writes numbers with a comma as the decimal separator.
 */
using System.Text;

namespace CadCore.Tests;

public class PdfReportTests
{
    /// <summary>
    /// Latin-1 maps each byte to exactly one char, so binary PDF content can be searched as text.
    /// </summary>
    private static string Latin1(byte[] pdf) => Encoding.Latin1.GetString(pdf);

    [Fact]
    public void Render_WritesPdfWithEmbeddedDejaVu()
    {
        var model = new PdfReport.ReportModel
        {
            Title = "Kural denetimi", DateStr = "2026-12-14", Total = 3, Pass = 1, Fail = 1, Empty = 1,
            Rows =
            {
                new() { Label = "Kapı sayısı", Status = "pass", Value = "2", Message = "Değer tamam" },
                new() { Label = "Duvar ışığı", Status = "fail", Value = "0", Message = "Kaldı:\neksik" },
                new() { Label = "Etiket", Status = "empty", Value = "", Message = "boş" },
            },
        };
        var text = Latin1(PdfReport.Render(model));
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("+DejaVu#20Sans", text);   // embedded subset
        Assert.Contains("/FontFile2", text);
        Assert.Contains("/Encoding /Identity-H", text); // Unicode text, so Turkish letters stay whole
        // The assembly carries exactly these two font files as manifest resources.
        Assert.Equal(new[] { "CadCore.Fonts.DejaVuSans.ttf", "CadCore.Fonts.DejaVuSansBold.ttf" },
            typeof(PdfReport).Assembly.GetManifestResourceNames().OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void RenderTakeoff_WritesLandscapePricedTable()
    {
        var model = new PdfReport.TakeoffPdfModel
        {
            Title = "Metraj", Building = "Konut A", DateStr = "2026-12-14", Priced = true, Units = "mm", GrandTotal = 1234.5,
            Groups =
            {
                new() { No = 1, PozNo = "15.001", Description = "Duvar örgüsü", Unit = "m²", UnitPrice = 10, Total = 12.5, Amount = 125,
                        Rows = { new() { Count = 2, Location = "Salon", Width = 2.5, Height = 2.5, Quantity = 12.5 } } },
            },
            Assumptions = { "Kapı boşlukları düşüldü" }, Unmapped = { "Pencere" },
        };
        var text = Latin1(PdfReport.RenderTakeoff(model));
        Assert.StartsWith("%PDF-", text);
        // 841.89 × 595.276 points is A4 in landscape, and this short content fits on a single
        // page.
        Assert.Contains("/MediaBox [0 0 841.89 595.276]", text);
        Assert.Contains("/Count 1", text);
        // The unpriced layout also produces a valid PDF header.
        model.Priced = false;
        Assert.StartsWith("%PDF-", Latin1(PdfReport.RenderTakeoff(model)));
    }

    [Fact]
    public void FormatTr_CommaDecimalsWithoutTrailingZeros()
    {
        // Trailing zeros are trimmed, and 2.00001 rounds to '2' at the default precision.
        Assert.Equal("1234,5", PdfReport.FormatTr(1234.5));
        Assert.Equal("2", PdfReport.FormatTr(2.00001));
        Assert.Equal("3,14", PdfReport.FormatTr(3.14159, 2));
        // -0.00001 rounds to '0' rather than '-0', and NaN is shown as a dash.
        Assert.Equal("0", PdfReport.FormatTr(-0.00001));
        Assert.Equal("-12", PdfReport.FormatTr(-12));
        Assert.Equal("—", PdfReport.FormatTr(double.NaN));
    }
}
