/*
 * Builds PDF files as byte arrays with MigraDocCore and PdfSharpCore for two kinds of report: a
 * rule-audit report and a takeoff quantity breakdown. The rule-audit report has a title, a summary
 * line, a Label/Status/Value table and a detail list with messages. The takeoff breakdown uses
 * landscape A4 and shows group header rows, measurement rows, optional priced columns, a grand
 * total and bulleted lists. Each entry point first installs, once per process, a font resolver
 * that serves embedded DejaVu TTF data. It then builds a Document, renders it and copies the saved
 * PDF into memory. Shared helpers format numbers with comma decimals and collapse line breaks so
 * each value stays on one line.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace CadCore;

/// <summary>
/// Rule-audit raporunun ve takeoff kalem dökümünün PDF çıktısı.
/// </summary>
public static class PdfReport
{
    /// <summary>
    /// Input for Render; Total, Pass, Fail and Empty are printed as given and are not recomputed
    /// from Rows.
    /// </summary>
    public sealed class ReportModel
    {
        public string Title { get; set; } = "";
        public string DateStr { get; set; } = "";
        public int Total { get; set; }
        public int Pass { get; set; }
        public int Empty { get; set; }
        public int Fail { get; set; }
        public List<ReportRow> Rows { get; set; } = new();
    }

    public sealed class ReportRow
    {
        public string Label { get; set; } = "";
        public string Status { get; set; } = ""; // "pass" | "fail" | "empty"
        public string Value { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// DejaVu Sans TTF'leri derlemeye gömülü; çalışma zamanında diskten okunmuyor.
    /// </summary>
    private const string FontFamily = "DejaVu Sans";
    /// <summary>
    /// Guard for double-checked locking in EnsureFontResolver; it is read outside the lock first,
    /// so the common path takes no lock.
    /// </summary>
    private static bool _fontReady;
    private static readonly object FontLock = new();

    /// <summary>
    /// Maps every family request to one of two embedded faces, so text set in the Normal style's
    /// DejaVu Sans family resolves without system fonts.
    /// </summary>
    private sealed class DejaVuFontResolver : IFontResolver
    {
        public string DefaultFontName => "DejaVuSans";

        /// <summary>
        /// familyName and italic are ignored; the only distinction is bold versus regular.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new(bold ? "DejaVuSans-Bold" : "DejaVuSans");

        /// <summary>
        /// Any face name other than the bold one falls back to the regular TTF; a missing manifest
        /// resource raises IOException instead of returning null.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            var res = faceName == "DejaVuSans-Bold"
                ? "CadCore.Fonts.DejaVuSansBold.ttf"
                : "CadCore.Fonts.DejaVuSans.ttf";
            var asm = typeof(PdfReport).Assembly;
            using var stream = asm.GetManifestResourceStream(res)
                ?? throw new System.IO.IOException("Embedded font not found: " + res);
            using var ms = new System.IO.MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Both Render and RenderTakeoff call this before building a document, so the global resolver
    /// is in place before any text is measured.
    /// </summary>
    private static void EnsureFontResolver()
    {
        if (_fontReady) return;
        lock (FontLock)
        {
            if (_fontReady) return;
            // The flag below is set whether or not this assignment throws, so the assignment is
            // attempted at most once per process.
            try { GlobalFontSettings.FontResolver = new DejaVuFontResolver(); }
            catch { }
            _fontReady = true;
        }
    }

    /// <summary>
    /// Status colours: green for pass, amber for empty, red for fail and for any unrecognised
    /// status.
    /// </summary>
    private static readonly Color Pass = new(0x2e, 0x7d, 0x32);
    private static readonly Color EmptyC = new(0xb2, 0x6a, 0x00);
    private static readonly Color Fail = new(0xc6, 0x28, 0x28);
    private static readonly Color Muted = new(0x66, 0x66, 0x66);
    private static readonly Color BorderC = new(0xcc, 0xcc, 0xcc);
    private static readonly Color HeaderBg = new(0xf0, 0xf0, 0xf0);

    /// <summary>
    /// Shown for a missing unit price or amount and for NaN or infinite numbers.
    /// </summary>
    private const string EmptyCell = "—";

    public static byte[] Render(ReportModel model)
    {
        EnsureFontResolver();
        var doc = new Document();
        // Setting the font on the Normal style makes every paragraph inherit DejaVu Sans unless it
        // overrides the font.
        var normal = doc.Styles["Normal"];
        normal.Font.Name = FontFamily;
        normal.Font.Size = 10;

        var section = doc.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(2);
        section.PageSetup.RightMargin = Unit.FromCentimeter(2);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.8);

        var title = section.AddParagraph(model.Title ?? "");
        title.Format.Font.Size = 16;
        title.Format.Font.Bold = true;
        title.Format.SpaceAfter = Unit.FromPoint(2);

        var sub = section.AddParagraph(SummaryLine(model));
        sub.Format.Font.Size = 9;
        sub.Format.Font.Color = Muted;
        sub.Format.SpaceAfter = Unit.FromPoint(12);

        // A null Rows list is treated as empty: the table is skipped, but the detail heading below
        // is still added.
        var rows = model.Rows ?? new List<ReportRow>();
        if (rows.Count > 0)
        {
            var table = section.AddTable();
            table.Borders.Color = BorderC;
            table.Borders.Width = 0.4;
            table.LeftPadding = Unit.FromPoint(4);
            table.RightPadding = Unit.FromPoint(4);
            table.TopPadding = Unit.FromPoint(2.5);
            table.BottomPadding = Unit.FromPoint(2.5);

            // The three widths total 17 cm, which matches the A4 width of 21 cm minus the 2 cm
            // left and 2 cm right margins.
            table.AddColumn(Unit.FromCentimeter(8.5));   // Kural
            table.AddColumn(Unit.FromCentimeter(2.5));   // Sonuç
            table.AddColumn(Unit.FromCentimeter(6));     // Değer

            // Başlık
            var head = table.AddRow();
            head.Shading.Color = HeaderBg;
            head.Format.Font.Bold = true;
            head.Cells[0].AddParagraph("Kural");
            head.Cells[1].AddParagraph("Sonuç");
            head.Cells[2].AddParagraph("Değer");

            foreach (var r in rows)
            {
                var row = table.AddRow();
                row.Cells[0].AddParagraph(r.Label ?? "");
                // The status word and its colour come from the same raw status. An unknown or null
                // status therefore shows "-" in the fail colour.
                var st = row.Cells[1].AddParagraph(StatusWord(r.Status));
                st.Format.Font.Color = StatusColor(r.Status);
                st.Format.Font.Bold = true;
                row.Cells[2].AddParagraph(OneLine(r.Value));
            }
        }

        var det = section.AddParagraph("Ayrıntı");
        det.Format.Font.Size = 12;
        det.Format.Font.Bold = true;
        det.Format.SpaceBefore = Unit.FromPoint(12);
        det.Format.SpaceAfter = Unit.FromPoint(4);

        // The detail list repeats each row as a coloured bold status word, a bold label and the
        // message flattened to one line.
        foreach (var r in rows)
        {
            var p = section.AddParagraph();
            p.Format.SpaceAfter = Unit.FromPoint(3);
            var badge = p.AddFormattedText(StatusWord(r.Status) + "  ", TextFormat.Bold);
            badge.Color = StatusColor(r.Status);
            p.AddFormattedText(r.Label ?? "", TextFormat.Bold);
            p.AddText(" — " + OneLine(r.Message));
        }

        // The true argument requests Unicode text encoding, which Turkish characters such as ğ and
        // ş need.
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        // Passing false leaves the stream open, so ToArray reads it before the using statement
        // disposes it.
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// Input for RenderTakeoff; GrandTotal is printed only when Priced is true.
    /// </summary>
    public sealed class TakeoffPdfModel
    {
        public string Title { get; set; } = "";
        /// <summary>"Yapı/Bina Adı" — boş ise başlık bloğu yalnız tarih/birim taşır.</summary>
        public string? Building { get; set; }
        public string DateStr { get; set; } = "";
        public bool Priced { get; set; }
        public string Units { get; set; } = "";
        public List<TakeoffPdfGroup> Groups { get; set; } = new();
        public double GrandTotal { get; set; }
        public List<string> Assumptions { get; set; } = new();
        public List<string> Unmapped { get; set; } = new();
        public List<string> Notes { get; set; } = new();
    }

    /// <summary>
    /// Rendered as one bold header row followed by its measurement rows. Total goes in the Toplam
    /// column, while UnitPrice and Amount appear only in priced mode.
    /// </summary>
    public sealed class TakeoffPdfGroup
    {
        public int No { get; set; }
        public string? PozNo { get; set; }
        public string Description { get; set; } = "";
        public string Unit { get; set; } = "";
        public double? UnitPrice { get; set; }
        public List<TakeoffPdfRow> Rows { get; set; } = new();
        public double Total { get; set; }
        public double? Amount { get; set; }
    }

    /// <summary>
    /// Quantity is printed as supplied; it is not derived from Count and the dimensions here.
    /// </summary>
    public sealed class TakeoffPdfRow
    {
        public double Count { get; set; }
        public string Location { get; set; } = "";
        public double? Width { get; set; }
        public double? Length { get; set; }
        public double? Height { get; set; }
        public double Quantity { get; set; }
        public bool IsDeduction { get; set; }
    }

    /// <summary>
    /// Takeoff kalem dökümü PDF'i (yatay A4): No, Poz No, Tanım, Birim, Adet, En, Boy,
    /// Yükseklik, Miktar, Toplam; fiyatlı modda +Birim Fiyat, Tutar ve genel toplam satırı.
    /// </summary>
    public static byte[] RenderTakeoff(TakeoffPdfModel model)
    {
        EnsureFontResolver();
        var doc = new Document();
        var normal = doc.Styles["Normal"];
        normal.Font.Name = FontFamily;
        // The smaller base size leaves room for up to twelve columns on one line.
        normal.Font.Size = 8.5;

        var section = doc.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = Orientation.Landscape;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);

        var title = section.AddParagraph(model.Title ?? "");
        title.Format.Font.Size = 15;
        title.Format.Font.Bold = true;
        title.Format.SpaceAfter = Unit.FromPoint(2);

        // The building line appears only when Building has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(model.Building))
        {
            var building = section.AddParagraph("Yapı/Bina Adı: " + model.Building);
            building.Format.Font.Size = 9;
            building.Format.Font.Bold = true;
            building.Format.SpaceAfter = Unit.FromPoint(1);
        }

        var sub = section.AddParagraph(model.DateStr + " · Çizim birimi: " + model.Units);
        sub.Format.Font.Size = 8;
        sub.Format.Font.Color = Muted;
        sub.Format.SpaceAfter = Unit.FromPoint(10);

        // Column order fixes the array indexes used below: 2 is Tanım, 9 is Toplam, 10 is Birim
        // Fiyat and 11 is Tutar. These ten widths sum to 20.5 cm.
        var cols = new List<(string Header, double Cm, bool Right)>
        {
            ("No", 0.9, true), ("Poz No", 2.4, false), ("Tanım", 6.2, false), ("Birim", 1.2, false),
            ("Adet", 1.4, true), ("En", 1.4, true), ("Boy", 1.4, true), ("Yükseklik", 1.7, true),
            ("Miktar", 1.9, true), ("Toplam", 2.0, true),
        };
        // With the priced columns the total is 24.9 cm, which fits inside the 26.7 cm usable width
        // of landscape A4 with 1.5 cm margins. Indexes 10 and 11 exist only in this case.
        if (model.Priced) { cols.Add(("Birim Fiyat", 2.1, true)); cols.Add(("Tutar", 2.3, true)); }

        var table = section.AddTable();
        table.Borders.Color = BorderC;
        table.Borders.Width = 0.4;
        table.LeftPadding = Unit.FromPoint(3);
        table.RightPadding = Unit.FromPoint(3);
        table.TopPadding = Unit.FromPoint(2);
        table.BottomPadding = Unit.FromPoint(2);
        foreach (var c in cols) table.AddColumn(Unit.FromCentimeter(c.Cm));

        var head = table.AddRow();
        head.Shading.Color = HeaderBg;
        head.Format.Font.Bold = true;
        for (int k = 0; k < cols.Count; k++)
        {
            var cell = head.Cells[k].AddParagraph(cols[k].Header);
            // Header cells of numeric columns are right-aligned to match the values beneath them.
            if (cols[k].Right) cell.Format.Alignment = ParagraphAlignment.Right;
        }

        bool priced = model.Priced;
        foreach (var grp in model.Groups ?? new List<TakeoffPdfGroup>())
        {
            var headRow = table.AddRow();
            headRow.Format.Font.Bold = true;
            // Slots that are never assigned stay null, and FillRow prints them as empty cells.
            var headVals = new string[cols.Count];
            // Invariant culture keeps the group number free of culture-specific digits or
            // separators.
            headVals[0] = grp.No.ToString(System.Globalization.CultureInfo.InvariantCulture);
            headVals[1] = grp.PozNo ?? "";
            headVals[2] = grp.Description ?? "";
            headVals[3] = grp.Unit ?? "";
            headVals[9] = FormatTr(grp.Total);
            // Indexes 10 and 11 are written only when priced; otherwise the array has just ten
            // slots.
            if (priced)
            {
                headVals[10] = NumOrDash(grp.UnitPrice);
                headVals[11] = NumOrDash(grp.Amount);
            }
            FillRow(headRow, cols, headVals);

            // Measurement rows put the location under Tanım. Count and Quantity are always
            // printed, but a null dimension leaves its cell blank rather than showing a dash.
            foreach (var r in grp.Rows ?? new List<TakeoffPdfRow>())
            {
                var row = table.AddRow();
                var vals = new string[cols.Count];
                vals[2] = r.Location ?? "";
                vals[4] = FormatTr(r.Count);
                vals[5] = Num(r.Width);
                vals[6] = Num(r.Length);
                vals[7] = Num(r.Height);
                vals[8] = FormatTr(r.Quantity);
                FillRow(row, cols, vals);
            }
        }

        // The grand total row puts its label in the Tanım column and the amount in Tutar, index
        // 11.
        if (priced)
        {
            var total = table.AddRow();
            total.Format.Font.Bold = true;
            total.Shading.Color = HeaderBg;
            var vals = new string[cols.Count];
            vals[2] = "GENEL TOPLAM";
            vals[11] = FormatTr(model.GrandTotal);
            FillRow(total, cols, vals);
        }

        // Each list section is emitted only when its list has items, in this fixed order after the
        // table.
        AppendListSection(section, "Varsayımlar", model.Assumptions);
        AppendListSection(section, "Eşlenmemiş kalemler", model.Unmapped);
        AppendListSection(section, "Notlar", model.Notes);

        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// cells must have at least cols.Count entries. Each cell gets one paragraph, with null treated
    /// as empty and right alignment taken from the column definition.
    /// </summary>
    private static void FillRow(Row row, List<(string Header, double Cm, bool Right)> cols, string[] cells)
    {
        for (int k = 0; k < cols.Count; k++)
        {
            var p = row.Cells[k].AddParagraph(cells[k] ?? "");
            if (cols[k].Right) p.Format.Alignment = ParagraphAlignment.Right;
        }
    }

    private static void AppendListSection(Section sec, string title, List<string> items)
    {
        // A null or empty list adds nothing at all, not even the heading.
        if (items == null || items.Count == 0) return;
        var h = sec.AddParagraph(title);
        h.Format.Font.Size = 11;
        h.Format.Font.Bold = true;
        h.Format.SpaceBefore = Unit.FromPoint(10);
        h.Format.SpaceAfter = Unit.FromPoint(3);
        foreach (var item in items)
        {
            var p = sec.AddParagraph("• " + OneLine(item));
            p.Format.SpaceAfter = Unit.FromPoint(2);
        }
    }

    /// <summary>
    /// A missing value gives an empty cell; NumOrDash below gives the dash instead, and the two
    /// differ only in this.
    /// </summary>
    private static string Num(double? v) => v.HasValue ? FormatTr(v.Value) : "";

    private static string NumOrDash(double? v) => v.HasValue ? FormatTr(v.Value) : EmptyCell;

    /// <summary>
    /// For example, 1234.5 becomes "1234.5000", then "1234.5" and finally "1234,5", and 2.0 becomes
    /// "2". No thousands separator is added, and values are rounded to maxDecimals places.
    /// </summary>
    public static string FormatTr(double value, int maxDecimals = 4)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return EmptyCell;
        var s = value.ToString("F" + maxDecimals, System.Globalization.CultureInfo.InvariantCulture);
        // Zeros are trimmed only when a decimal point exists. With maxDecimals 0, "10" would
        // otherwise be cut to "1".
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        var t = s.Replace('.', ',');
        // A tiny negative such as -0.00001 rounds to "-0.0000", which trims to "-0" and is
        // reported as "0".
        return t == "-0" ? "0" : t;
    }

    /// <summary>
    /// Pass is always listed, while fail and empty appear only when above zero. For example, Total
    /// 5, Pass 3, Fail 2 and Empty 0 give "date · 5 kural · 3 geçti, 2 kaldı".
    /// </summary>
    private static string SummaryLine(ReportModel m)
    {
        var parts = new List<string> { $"{m.Pass} geçti" };
        if (m.Fail > 0) parts.Add($"{m.Fail} kaldı");
        if (m.Empty > 0) parts.Add($"{m.Empty} boş");
        return $"{m.DateStr} · {m.Total} kural · " + string.Join(", ", parts);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; anything else, including null, falls to the discard
    /// and yields "-".
    /// </summary>
    private static string StatusWord(string status) => status switch
    {
        "pass" => "Geçti",
        "empty" => "Boş",
        "fail" => "Kaldı",
        _ => "-",
    };

    /// <summary>
    /// Every status other than "pass" or "empty", including null, gets the fail colour.
    /// </summary>
    private static Color StatusColor(string status) => status switch
    {
        "pass" => Pass,
        "empty" => EmptyC,
        _ => Fail,
    };

    /// <summary>Satır sonlarını boşlukla değiştirir — PDF'de satır kırılımı kural
    /// mesajını hizadan çıkarırdı.</summary>
    private static string OneLine(string s)
        => string.IsNullOrEmpty(s) ? "" : s.Replace("\r", " ").Replace("\n", " ").Trim();
}
