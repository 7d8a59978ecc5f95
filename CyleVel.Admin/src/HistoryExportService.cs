/*
 * Turns a filtered print-history query result and its filter into either an Excel workbook through
 * ClosedXML or an A4 landscape PDF through PdfSharp. Both outputs start with a header block of
 * filter criteria and summary counters, followed by a seven-column table. The Excel path writes
 * cells directly and leaves pagination to the sheet's page setup. The PDF path measures and wraps
 * every cell itself, then draws rows top-down and starts a new page, with the header repeated,
 * whenever the next row would cross the bottom limit. PdfColumnWidths fixes the column count and
 * positions shared by the PDF header, wrapping and row drawing.
 */
using System.Globalization;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CyleVel.Admin;

/// <summary>
/// Genera archivos Excel (.xlsx) y PDF (.pdf) con el historial filtrado de impresiones,
/// encabezado con los criterios aplicados, tabla con bordes, colores de marca y
/// resultado Permitida/Bloqueada diferenciado.
/// </summary>
internal static class HistoryExportService
{
    private static readonly XColor BrandBlue = XColor.FromArgb(0x41, 0x69, 0xE1); // #4169E1
    private static readonly XColor BrandRed = XColor.FromArgb(0xC0, 0x00, 0x00); // #C00000
    private static readonly XColor LightBackground = XColor.FromArgb(0xF5, 0xF5, 0xF5);
    /// <summary>
    /// Point widths of the seven PDF columns in header order; they sum to 794, and starting at x=24
    /// the table ends at 818 on the 842-point-wide landscape A4 page, leaving equal 24-point
    /// margins. Index 5 is the Resultado column, which the PDF code wraps and draws in bold.
    /// </summary>
    private static readonly double[] PdfColumnWidths = [95, 80, 112, 150, 55, 68, 234];

    // ========= Excel =========

    public static void ExportToExcel(string filePath, HistoryQueryResult queryResult, HistoryFilter filter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(queryResult);
        ArgumentNullException.ThrowIfNull(filter);

        // The using disposes the workbook when the method returns, so SaveAs at the end must stay
        // inside this scope.
        using var workbook = new XLWorkbook();
        IXLWorksheet worksheet = workbook.Worksheets.Add("Historial");
        worksheet.Style.Font.FontName = "Segoe UI";

        // The title and generation rows are merged across A–G so that they span exactly the seven
        // table columns.
        worksheet.Range("A1:G1").Merge();
        worksheet.Cell("A1").Value = "CyleVel - Historial de impresiones";
        worksheet.Cell("A1").Style.Font.Bold = true;
        worksheet.Cell("A1").Style.Font.FontSize = 16;
        worksheet.Cell("A1").Style.Font.FontColor = XLColor.White;
        worksheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#4169E1");
        worksheet.Cell("A1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        worksheet.Cell("A1").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        worksheet.Row(1).Height = 28;

        worksheet.Range("A2:G2").Merge();
        worksheet.Cell("A2").Value = $"Generado el {DateTime.Now:dd/MM/yyyy HH:mm:ss}";
        worksheet.Cell("A2").Style.Font.FontColor = XLColor.DimGray;
        worksheet.Cell("A2").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        WriteLabelValue(worksheet, 4, 1, "Período",
            $"{filter.FromLocalDate:dd/MM/yyyy} al {filter.ToLocalDate:dd/MM/yyyy}");
        WriteLabelValue(worksheet, 5, 1, "Impresora",
            string.IsNullOrWhiteSpace(filter.PrinterName) ? "Todas" : filter.PrinterName);
        WriteLabelValue(worksheet, 6, 1, "Resultado",
            string.IsNullOrWhiteSpace(filter.Result) ? "Todos" : filter.Result);
        WriteLabelValue(worksheet, 7, 1, "Usuario",
            string.IsNullOrWhiteSpace(filter.UserName) ? "Todos" : HistoryUserNameFormatter.ToDisplayName(filter.UserName));

        // The counters are assigned as invariant-culture strings, so they are stored as text cells
        // rather than numbers.
        WriteLabelValue(worksheet, 4, 4, "Trabajos encontrados",
            queryResult.Summary.JobsFound.ToString(CultureInfo.InvariantCulture));
        WriteLabelValue(worksheet, 5, 4, "Páginas permitidas",
            queryResult.Summary.PermittedPages.ToString(CultureInfo.InvariantCulture));
        WriteLabelValue(worksheet, 6, 4, "Trabajos bloqueados",
            queryResult.Summary.BlockedJobs.ToString(CultureInfo.InvariantCulture));
        WriteLabelValue(worksheet, 7, 4, "Páginas desconocidas",
            queryResult.Summary.UnknownPageCountJobs.ToString(CultureInfo.InvariantCulture));

        string[] headers = ["Fecha y hora", "Usuario", "Impresora", "Documento", "Páginas", "Resultado", "Motivo"];
        // The header sits on row 9, leaving row 8 blank, and data starts on row 10; the
        // auto-filter range and the frozen rows below are both derived from this constant.
        const int headerRow = 9;
        for (var index = 1; index <= headers.Length; index++)
        {
            IXLCell cell = worksheet.Cell(headerRow, index);
            cell.Value = headers[index - 1];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#4169E1");
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.OutsideBorderColor = XLColor.LightGray;
        }

        var currentRow = headerRow + 1;
        foreach (HistoryRecordView record in queryResult.Records)
        {
            // DateTime.MinValue is the sentinel for a record without a usable time: Excel gets an
            // empty cell here, while the PDF prints "(fecha inválida)"; the date format on the
            // next line only affects real dates.
            worksheet.Cell(currentRow, 1).Value = record.LocalDateTime == DateTime.MinValue
                ? string.Empty
                : record.LocalDateTime;
            worksheet.Cell(currentRow, 1).Style.DateFormat.Format = "dd/MM/yyyy HH:mm:ss";
            worksheet.Cell(currentRow, 2).Value = HistoryUserNameFormatter.ToDisplayName(record.UserName);
            worksheet.Cell(currentRow, 3).Value = record.PrinterName;
            worksheet.Cell(currentRow, 4).Value = record.DocumentName;
            // Known page counts are written as numbers so the column sorts and filters
            // numerically; unknown counts become the text "Desconocidas" in that same column.
            if (record.Pages.HasValue)
            {
                worksheet.Cell(currentRow, 5).Value = record.Pages.Value;
            }
            else
            {
                worksheet.Cell(currentRow, 5).Value = "Desconocidas";
            }

            worksheet.Cell(currentRow, 6).Value = record.Result;
            worksheet.Cell(currentRow, 7).Value = record.Reason;

            // Each data row spans columns 1–7 and gets top alignment and wrapping, so long
            // document names and reasons make the row taller instead of being clipped; row heights
            // are recalculated after the loop.
            IXLRange rowRange = worksheet.Range(currentRow, 1, currentRow, headers.Length);
            rowRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            rowRange.Style.Alignment.WrapText = true;
            rowRange.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
            rowRange.Style.Border.BottomBorderColor = XLColor.LightGray;

            // The result cell is always bold, but only the three known values get a colour,
            // matched case-insensitively; any other text keeps the default font colour.
            IXLCell resultCell = worksheet.Cell(currentRow, 6);
            if (string.Equals(record.Result, "Permitida", StringComparison.OrdinalIgnoreCase))
            {
                resultCell.Style.Font.FontColor = XLColor.FromHtml("#228B22");
            }
            else if (string.Equals(record.Result, "Bloqueada", StringComparison.OrdinalIgnoreCase))
            {
                resultCell.Style.Font.FontColor = XLColor.FromHtml("#B22222");
            }
            else if (string.Equals(record.Result, "Error", StringComparison.OrdinalIgnoreCase))
            {
                resultCell.Style.Font.FontColor = XLColor.FromHtml("#FF8C00");
            }
            resultCell.Style.Font.Bold = true;

            currentRow++;
        }

        // With no records currentRow stays at 10, so lastRow falls back to the header row and the
        // auto-filter covers only the header; otherwise lastRow is the last written row.
        var lastRow = Math.Max(headerRow, currentRow - 1);
        IXLRange tableRange = worksheet.Range(headerRow, 1, lastRow, headers.Length);
        tableRange.SetAutoFilter();
        // Freezing the first nine rows keeps the title, the criteria block and the column headers
        // visible while scrolling.
        worksheet.SheetView.FreezeRows(headerRow);

        worksheet.Column(1).Width = 21;
        worksheet.Column(2).Width = 20;
        worksheet.Column(3).Width = 28;
        worksheet.Column(4).Width = 40;
        worksheet.Column(5).Width = 14;
        worksheet.Column(6).Width = 15;
        worksheet.Column(7).Width = 48;
        worksheet.Row(headerRow).Height = 24;
        // AdjustToContents runs only when at least one data row exists, so an empty export never
        // adjusts the header row's fixed 24-point height.
        if (lastRow >= headerRow + 1)
        {
            worksheet.Rows(headerRow + 1, lastRow).AdjustToContents();
        }

        worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // PagesWide = 1 together with PagesTall = 0 scales printing so that all columns fit one
        // page width, while the number of pages in height is left open.
        worksheet.PageSetup.PagesWide = 1;
        worksheet.PageSetup.PagesTall = 0;

        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// Writes a bold grey label at (row, firstColumn) and its value in the next column; it serves
    /// both the criteria block (A/B) and the counters block (D/E).
    /// </summary>
    private static void WriteLabelValue(IXLWorksheet worksheet, int row, int firstColumn, string label, string value)
    {
        worksheet.Cell(row, firstColumn).Value = label;
        worksheet.Cell(row, firstColumn).Style.Font.Bold = true;
        worksheet.Cell(row, firstColumn).Style.Font.FontColor = XLColor.DimGray;
        worksheet.Cell(row, firstColumn + 1).Value = value;
    }

    // ========= PDF =========

    public static void ExportToPdf(string filePath, HistoryQueryResult queryResult, HistoryFilter filter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(queryResult);
        ArgumentNullException.ThrowIfNull(filter);

        var document = new PdfDocument();
        document.Info.Title = "CyleVel - Historial de impresiones";
        document.Info.Author = "Evriria Hard & Soft";
        document.Info.Subject = "Historial de impresiones filtrado";

        // The fonts are created once and passed down, so wrapping measures text with exactly the
        // font later used to draw it.
        var titleFont = new XFont("Segoe UI", 16, XFontStyleEx.Bold);
        var subtitleFont = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular);
        var summaryFont = new XFont("Segoe UI", 8.5, XFontStyleEx.Bold);
        var headerFont = new XFont("Segoe UI", 8.0, XFontStyleEx.Bold);
        var cellFont = new XFont("Segoe UI", 7.5, XFontStyleEx.Regular);
        var cellBoldFont = new XFont("Segoe UI", 7.5, XFontStyleEx.Bold);

        // pageNumber is incremented right after each page is created, so the first page is 1 and
        // each header and footer shows its own page's number; no total page count is ever
        // computed.
        var pageNumber = 0;
        PdfPage currentPage = CreatePdfPage(document);
        XGraphics graphics = XGraphics.FromPdfPage(currentPage);
        pageNumber++;

        var currentY = DrawPdfPageHeader(graphics, currentPage, filter, queryResult.Summary, pageNumber,
            titleFont, subtitleFont, summaryFont, headerFont);

        // Rows may reach down to 34 points above the bottom edge, which keeps clear the footer
        // rule at 25 points and its text from 21 points above the edge; on a 595-point-tall page
        // the limit is 561.
        var maxContentY = currentPage.Height.Point - 34;

        for (var recordIndex = 0; recordIndex < queryResult.Records.Count; recordIndex++)
        {
            HistoryRecordView record = queryResult.Records[recordIndex];
            string[] values = new string[PdfColumnWidths.Length];
            values[0] = record.LocalDateTime == DateTime.MinValue
                ? "(fecha inválida)"
                : record.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss");
            values[1] = HistoryUserNameFormatter.ToDisplayName(record.UserName);
            values[2] = record.PrinterName;
            values[3] = record.DocumentName;
            values[4] = record.Pages?.ToString(CultureInfo.InvariantCulture) ?? "Desconocidas";
            values[5] = record.Result;
            values[6] = record.Reason;

            // Each column is wrapped to its width minus 6 points (the 3-point inset on both sides
            // used when drawing), capped at 8 lines; index 5 is measured in bold because it is
            // drawn in bold.
            List<string>[] wrappedColumns = new List<string>[PdfColumnWidths.Length];
            var maxLines = 1;
            for (var index = 0; index < values.Length; index++)
            {
                wrappedColumns[index] = WrapText(graphics, values[index], index == 5 ? cellBoldFont : cellFont,
                    PdfColumnWidths[index] - 6, maxLines: 8);
                maxLines = Math.Max(maxLines, wrappedColumns[index].Count);
            }

            // Height is 9.5 points per line plus 6 points of padding, with a 20-point minimum: 1
            // line gives max(20, 15.5) = 20, 3 lines give 34.5, and the 8-line cap gives 82.
            var rowHeight = Math.Max(20, maxLines * 9.5 + 6);
            // A row is never split: if it would cross the limit, the current page gets its footer
            // and graphics are released, then a new page with a repeated header takes the row at
            // y=147, where even an 82-point row fits easily.
            if (currentY + rowHeight > maxContentY)
            {
                DrawPdfFooter(graphics, currentPage, pageNumber, subtitleFont);
                graphics.Dispose();
                currentPage = CreatePdfPage(document);
                graphics = XGraphics.FromPdfPage(currentPage);
                pageNumber++;
                currentY = DrawPdfPageHeader(graphics, currentPage, filter, queryResult.Summary, pageNumber,
                    titleFont, subtitleFont, summaryFont, headerFont);
                maxContentY = currentPage.Height.Point - 34;
            }

            // Shading alternates on the record index, not on the row within a page, so the pattern
            // continues across page breaks instead of restarting.
            DrawPdfRow(graphics, currentY, rowHeight, wrappedColumns, record.Result,
                alternate: recordIndex % 2 == 1, cellFont, cellBoldFont);
            currentY += rowHeight;
        }

        // The last page gets its footer here; with no records this yields a single page holding
        // just the header, the empty table heading and the footer.
        DrawPdfFooter(graphics, currentPage, pageNumber, subtitleFont);
        graphics.Dispose();
        document.Save(filePath);
    }

    /// <summary>
    /// Every page, the first included, is A4 landscape, so all heights and widths read from pages
    /// later refer to this layout.
    /// </summary>
    private static PdfPage CreatePdfPage(PdfDocument document)
    {
        PdfPage page = document.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        page.Orientation = PdfSharp.PageOrientation.Landscape;
        return page;
    }

    /// <summary>
    /// Draws the title bar, criteria line, counters and generation line at fixed y positions, then
    /// the column header at y=124, and returns 147 (124 plus the 23-point header) as the y of the
    /// first data row. It runs for every page, so the generation time is read again on each one.
    /// </summary>
    private static double DrawPdfPageHeader(
        XGraphics graphics,
        PdfPage page,
        HistoryFilter filter,
        HistorySummary summary,
        int pageNumber,
        XFont titleFont,
        XFont subtitleFont,
        XFont summaryFont,
        XFont headerFont)
    {
        var tableWidth = PdfColumnWidths.Sum();

        var titleBrush = new XSolidBrush(BrandBlue);
        var accentBrush = new XSolidBrush(BrandRed);

        graphics.DrawRectangle(titleBrush, 24, 20, tableWidth, 30);
        graphics.DrawString("CyleVel - Historial de impresiones", titleFont, XBrushes.White,
            new XRect(34, 23, tableWidth - 20, 24), XStringFormats.CenterLeft);

        graphics.DrawString("Evriria Hard & Soft", summaryFont, accentBrush,
            new XRect(24, 54, 220, 16), XStringFormats.TopLeft);

        var printer = string.IsNullOrWhiteSpace(filter.PrinterName) ? "Todas" : filter.PrinterName;
        var result = string.IsNullOrWhiteSpace(filter.Result) ? "Todos" : filter.Result;
        var user = string.IsNullOrWhiteSpace(filter.UserName) ? "Todos" : HistoryUserNameFormatter.ToDisplayName(filter.UserName);

        var period = $"Período: {filter.FromLocalDate:dd/MM/yyyy} al {filter.ToLocalDate:dd/MM/yyyy}   |   " +
                     $"Usuario: {user}   |   Impresora: {printer}   |   Resultado: {result}";
        graphics.DrawString(period, subtitleFont, XBrushes.Gray,
            new XRect(24, 71, tableWidth, 16), XStringFormats.TopLeft);

        var metrics = $"Trabajos: {summary.JobsFound}   |   " +
                      $"Páginas permitidas: {summary.PermittedPages}   |   " +
                      $"Bloqueados: {summary.BlockedJobs}   |   " +
                      $"Páginas desconocidas: {summary.UnknownPageCountJobs}";
        graphics.DrawString(metrics, summaryFont, XBrushes.Black,
            new XRect(24, 88, tableWidth, 16), XStringFormats.TopLeft);

        // DateTime.Now is read on each call, so pages of a long export can show slightly different
        // generation times.
        graphics.DrawString($"Generado: {DateTime.Now:dd/MM/yyyy HH:mm:ss}   |   Página {pageNumber}", subtitleFont, XBrushes.Gray,
            new XRect(24, 104, tableWidth, 15), XStringFormats.TopLeft);

        var tableTopY = 124.0;
        DrawPdfTableHeader(graphics, tableTopY, headerFont);
        return tableTopY + 23;
    }

    /// <summary>
    /// Each header cell is filled in brand blue and then outlined with a thin white pen, which
    /// leaves white dividers between columns; x starts at 24 and advances by each width so header
    /// cells line up with DrawPdfRow.
    /// </summary>
    private static void DrawPdfTableHeader(XGraphics graphics, double y, XFont headerFont)
    {
        string[] headers = ["Fecha y hora", "Usuario", "Impresora", "Documento", "Páginas", "Resultado", "Motivo"];
        var currentX = 24.0;
        var brandBrush = new XSolidBrush(BrandBlue);
        var borderPen = new XPen(XColors.White, 0.5);

        for (var index = 0; index < headers.Length; index++)
        {
            var width = PdfColumnWidths[index];
            graphics.DrawRectangle(brandBrush, currentX, y, width, 23);
            graphics.DrawRectangle(borderPen, currentX, y, width, 23);
            graphics.DrawString(headers[index], headerFont, XBrushes.White,
                new XRect(currentX + 3, y + 3, width - 6, 17), XStringFormats.CenterLeft);
            currentX += width;
        }
    }

    /// <summary>
    /// Draws one table row whose cells all share the caller's rowHeight, taken from the tallest
    /// wrapped column; wrappedValues must be indexed like PdfColumnWidths, and every cell gets a
    /// white or light-grey background, a light-grey border and its lines inset by 3 points.
    /// </summary>
    private static void DrawPdfRow(
        XGraphics graphics,
        double y,
        double rowHeight,
        IReadOnlyList<List<string>> wrappedValues,
        string result,
        bool alternate,
        XFont cellFont,
        XFont cellBoldFont)
    {
        var currentX = 24.0;
        var rowBackground = alternate ? new XSolidBrush(LightBackground) : XBrushes.White;
        var borderPen = new XPen(XColors.LightGray, 0.45);

        for (var index = 0; index < wrappedValues.Count; index++)
        {
            var width = PdfColumnWidths[index];
            graphics.DrawRectangle(rowBackground, currentX, y, width, rowHeight);
            graphics.DrawRectangle(borderPen, currentX, y, width, rowHeight);

            XBrush textBrush = XBrushes.Black;
            XFont currentFont = cellFont;
            // The Resultado column is drawn in bold and coloured for the three known results; any
            // other value stays black.
            if (index == 5)
            {
                currentFont = cellBoldFont;
                if (string.Equals(result, "Permitida", StringComparison.OrdinalIgnoreCase))
                {
                    textBrush = new XSolidBrush(XColor.FromArgb(0x22, 0x8B, 0x22)); // #228B22
                }
                else if (string.Equals(result, "Bloqueada", StringComparison.OrdinalIgnoreCase))
                {
                    textBrush = new XSolidBrush(XColor.FromArgb(0xB2, 0x22, 0x22)); // #B22222
                }
                else if (string.Equals(result, "Error", StringComparison.OrdinalIgnoreCase))
                {
                    textBrush = new XSolidBrush(XColor.FromArgb(0xFF, 0x8C, 0x00)); // #FF8C00
                }
            }

            DrawWrappedText(graphics, wrappedValues[index], currentFont, textBrush,
                currentX + 3, y + 3, width - 6);

            currentX += width;
        }
    }

    /// <summary>
    /// Lines are stacked 9.5 points apart from y, the same line height that ExportToPdf uses to
    /// size rows, so the drawn text matches the computed height.
    /// </summary>
    private static void DrawWrappedText(
        XGraphics graphics,
        IReadOnlyList<string> lines,
        XFont font,
        XBrush brush,
        double x,
        double y,
        double width)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            graphics.DrawString(lines[index], font, brush,
                new XRect(x, y + (index * 9.5), width, 9.5),
                XStringFormats.TopLeft);
        }
    }

    /// <summary>
    /// Greedy word wrap: whitespace runs collapse to single spaces, and words are appended while
    /// the measured width fits, otherwise the line is closed. Words wider than the column are cut
    /// into character chunks, and the last chunk stays open so following words can join it. A null
    /// or blank value yields one empty line, so every cell has at least one line.
    /// </summary>
    private static List<string> WrapText(XGraphics graphics, string? value, XFont font, double maxWidth, int maxLines)
    {
        var normalized = string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(' ', value.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

        if (normalized.Length == 0)
        {
            return [string.Empty];
        }

        var result = new List<string>();
        var currentLine = string.Empty;

        foreach (var word in normalized.Split(' '))
        {
            var nextLine = currentLine.Length == 0 ? word : currentLine + ' ' + word;
            if (graphics.MeasureString(nextLine, font).Width <= maxWidth)
            {
                currentLine = nextLine;
                continue;
            }

            if (currentLine.Length > 0)
            {
                result.Add(currentLine);
                currentLine = string.Empty;
            }

            // Once maxLines completed lines exist, every remaining word is dropped; the ellipsis
            // check after the loop marks the cut.
            if (result.Count >= maxLines)
            {
                break;
            }

            if (graphics.MeasureString(word, font).Width <= maxWidth)
            {
                currentLine = word;
                continue;
            }

            // Palabra más ancha que la columna: se fragmenta por caracteres ajustados al ancho.
            var remaining = word;
            // Example: a word 2.5 column widths long produces two full-width chunks added as
            // lines, and its final half-width chunk becomes currentLine.
            while (remaining.Length > 0 && result.Count < maxLines)
            {
                var fitting = FindFittingCharacterCount(graphics, remaining, font, maxWidth);
                var chunk = remaining[..fitting];
                remaining = remaining[fitting..];
                if (remaining.Length == 0)
                {
                    currentLine = chunk;
                }
                else
                {
                    result.Add(chunk);
                }
            }
        }

        // The open line is kept only if the line cap still leaves room for it.
        if (currentLine.Length > 0 && result.Count < maxLines)
        {
            result.Add(currentLine);
        }

        if (result.Count == 0)
        {
            result.Add(string.Empty);
        }

        // Truncation is detected by comparing the joined lines' length with the normalized text;
        // characters are then trimmed from the last line until it plus "…" fits, so in the extreme
        // the line is just "…".
        if (result.Count == maxLines && string.Join(" ", result).Length < normalized.Length)
        {
            var lastIndex = result.Count - 1;
            var truncated = result[lastIndex];
            while (truncated.Length > 0 && graphics.MeasureString(truncated + "…", font).Width > maxWidth)
            {
                truncated = truncated[..^1];
            }

            result[lastIndex] = truncated + "…";
        }

        return result;
    }

    /// <summary>
    /// Binary search over prefix lengths 1..text.Length for the longest prefix that fits; a
    /// 20-character word takes about five measurements. It returns at least 1 even when a single
    /// character is too wide, so the chunking loop in WrapText always consumes text and ends.
    /// </summary>
    private static int FindFittingCharacterCount(XGraphics graphics, string text, XFont font, double maxWidth)
    {
        var low = 1;
        var high = text.Length;
        var best = 1;

        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            var candidate = text[..middle];
            if (graphics.MeasureString(candidate, font).Width <= maxWidth)
            {
                best = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return Math.Max(1, best);
    }

    /// <summary>
    /// Draws a light-grey rule 25 points above the bottom edge between the 24-point side margins,
    /// with centred text in a 14-point band starting 21 points above the edge, inside the 34 points
    /// that ExportToPdf keeps free of rows.
    /// </summary>
    private static void DrawPdfFooter(XGraphics graphics, PdfPage page, int pageNumber, XFont font)
    {
        graphics.DrawLine(new XPen(XColors.LightGray, 0.5), 24, page.Height.Point - 25,
            page.Width.Point - 24, page.Height.Point - 25);
        graphics.DrawString($"CyleVel | Evriria Hard & Soft | Página {pageNumber}", font, XBrushes.Gray,
            new XRect(24, page.Height.Point - 21, page.Width.Point - 48, 14), XStringFormats.Center);
    }
}
