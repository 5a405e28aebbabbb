using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace NXConverter.Services;

/// <summary>
/// The reverse of DatConverter.Convert. It reads the layout that method writes: one sheet per
/// section, hidden row 1 holding the lines before FORMAT (A1), between FORMAT and the rows (B1) and
/// after the rows (C1), the headers in row 2 and the data from row 3 on.
/// </summary>
public class XlsxConverter
{
    private static readonly Regex ClassRegex = new Regex(@"^#\s*CLASS\s+(.*)", RegexOptions.IgnoreCase);
    private readonly DatConverter _datConverter;
    private readonly Dictionary<string, string> _codesByHeader = new();

    public XlsxConverter(DatConverter datConverter)
    {
        _datConverter = datConverter;
        // Headers are written as each field's description, so they map back to the column code.
        foreach (var kvp in datConverter.ColumnMappings) {
            if (kvp.Value.DisplayName.Length > 0) _codesByHeader.TryAdd(kvp.Value.DisplayName, kvp.Key);
        }
    }

    /// <summary>
    /// Gathers every problem of every sheet, each naming its sheet and, for values, its row and
    /// column; a file that cannot be read as a workbook is reported, not thrown.
    /// </summary>
    public XlsxValidationResult ValidateXlsxFile(string filePath)
    {
        var results = new XlsxValidationResult();
        if (!File.Exists(filePath)) { AddError(results, "File not found."); return results; }
        try {
            using var wb = new XLWorkbook(filePath);
            foreach (var ws in wb.Worksheets) {
                var codes = GetColumnCodes(ws);
                if (codes.Length == 0) {
                    AddError(results, $"Sheet '{ws.Name}': Row 2 holds no column headers.");
                    continue;
                }
                if (!codes.Contains("LIBRF", StringComparer.OrdinalIgnoreCase))
                    AddError(results, $"Sheet '{ws.Name}': Required column 'LIBRF' is missing.");
                var className = GetClassName(ws);
                if (_datConverter.ClassRequiredFields.TryGetValue(className, out var required)) {
                    foreach (var req in required.Where(r => !codes.Contains(r, StringComparer.OrdinalIgnoreCase)))
                        AddError(results, $"Sheet '{ws.Name}': Class '{className}' missing required column '{req}'.");
                }
                foreach (var (rowNumber, values) in GetDataRows(ws, codes.Length)) {
                    for (int c = 0; c < codes.Length; c++) {
                        if (!_datConverter.ColumnMappings.TryGetValue(codes[c], out var def)) continue;
                        var problem = CheckValue(values[c], def);
                        if (problem != null)
                            AddError(results, $"Sheet '{ws.Name}', row {rowNumber}, column '{GetCellText(ws.Cell(2, c + 1))}': {problem}");
                    }
                }
            }
        }
        catch (Exception ex) { AddError(results, "Not a readable Excel workbook: " + ex.Message); }
        return results;
    }

    /// <summary>
    /// Rebuilds the .dat text: per sheet, A1's lines, the FORMAT line, B1's lines, one DATA line per
    /// non-empty row with one value per column, then C1's lines.
    /// </summary>
    public string Convert(string inputPath)
    {
        var sb = new StringBuilder();
        using var wb = new XLWorkbook(inputPath);
        foreach (var ws in wb.Worksheets) {
            var codes = GetColumnCodes(ws);
            AppendMetadata(sb, ws.Cell(1, 1));
            sb.AppendLine("FORMAT " + string.Join(" ", codes));
            AppendMetadata(sb, ws.Cell(1, 2));
            foreach (var (_, values) in GetDataRows(ws, codes.Length))
                sb.AppendLine("DATA | " + string.Join(" | ", values));
            AppendMetadata(sb, ws.Cell(1, 3));
        }
        return sb.ToString();
    }

    private static void AddError(XlsxValidationResult results, string error)
    {
        results.Errors.Add(error);
        results.IsValid = false;
    }

    /// <summary>
    /// Checks a value against its field: empty only where nullable, a whole number or a number
    /// where typed so, and within Minimum and Maximum. Returns null when it passes.
    /// </summary>
    private static string? CheckValue(string value, DbFieldDefinition def)
    {
        if (value.Length == 0) return def.IsNullable ? null : "A value is required.";
        double number;
        switch (def.DataType.ToLowerInvariant()) {
            case "int":
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
                    return $"'{value}' is not a whole number.";
                number = whole;
                break;
            case "double":
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    return $"'{value}' is not a number.";
                break;
            default:
                return null;
        }
        if (number < def.Minimum) return $"{value} is below the minimum of {def.Minimum}.";
        if (number > def.Maximum) return $"{value} is above the maximum of {def.Maximum}.";
        return null;
    }

    private string[] GetColumnCodes(IXLWorksheet ws)
    {
        int lastColumn = ws.Row(2).LastCellUsed()?.Address.ColumnNumber ?? 0;
        return Enumerable.Range(1, lastColumn)
            .Select(c => GetCellText(ws.Cell(2, c)))
            .Select(h => _codesByHeader.TryGetValue(h, out var code) ? code : h)
            .ToArray();
    }

    /// <summary>
    /// The class is the one on the stored #CLASS line; a sheet without one is named after its class.
    /// </summary>
    private static string GetClassName(IXLWorksheet ws)
    {
        var match = GetCellText(ws.Cell(1, 1)).Split('\n').Select(l => ClassRegex.Match(l.Trim())).LastOrDefault(m => m.Success);
        return match?.Groups[1].Value.Trim() ?? ws.Name;
    }

    /// <summary>
    /// The rows from 3 on that hold any value, each with one text per column.
    /// </summary>
    private static IEnumerable<(int RowNumber, string[] Values)> GetDataRows(IXLWorksheet ws, int columnCount)
    {
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        for (int r = 3; r <= lastRow; r++) {
            var values = Enumerable.Range(1, columnCount).Select(c => GetCellText(ws.Cell(r, c))).ToArray();
            if (values.Any(v => v.Length > 0)) yield return (r, values);
        }
    }

    /// <summary>
    /// A number typed in Excel comes back as its invariant-culture text, so decimals keep a '.'.
    /// </summary>
    private static string GetCellText(IXLCell cell) => cell.Value.ToString(CultureInfo.InvariantCulture).Trim();

    private static void AppendMetadata(StringBuilder sb, IXLCell cell)
    {
        var text = cell.Value.ToString(CultureInfo.InvariantCulture);
        if (text.Length == 0) return;
        foreach (var line in text.Split('\n')) sb.AppendLine(line.TrimEnd('\r'));
    }
}
