/*
 * Reads a line-based tool database in which #CLASS lines name a class, FORMAT lines list column
 * codes and DATA lines hold separator-delimited values. The constructor loads column display names
 * and per-class required columns from an embedded JSON resource. ValidateDatabaseFile walks the
 * file once and collects every structural problem. Convert parses the file into one section per
 * FORMAT line and builds a workbook with one sheet per section. Each sheet keeps the surrounding
 * comment text in a hidden first row, display names in row 2 and data from row 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace NXConverter.Services;

/// <summary>
/// Validation outcome: whoever adds an error also clears IsValid, and ErrorMessage joins all errors
/// with newlines, giving an empty string when none were added.
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; set; } = true;
    public List<string> Errors { get; set; } = new();
    public string ErrorMessage => string.Join(Environment.NewLine, Errors);
}

/// <summary>
/// Per-column settings from the embedded mapping, keyed by column code; DisplayName comes from the
/// JSON Description.
/// </summary>
public class DbFieldDefinition
{
    public string DisplayName { get; set; } = string.Empty;
    public string DataType { get; set; } = "string";
    public bool IsNullable { get; set; } = true;
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
}

/// <summary>
/// Shape of the embedded JSON: Fields maps column codes to definitions, and ClassDefinitions maps a
/// class name to the column codes its FORMAT line must list. Both dictionaries use default ordinal,
/// case-sensitive keys, so class names and header codes must match in case.
/// </summary>
public class JsonMappingRoot
{
    public Dictionary<string, JsonFieldDefinition> Fields { get; set; } = new();
    public Dictionary<string, List<string>> ClassDefinitions { get; set; } = new();
}

public class JsonFieldDefinition
{
    public string Type { get; set; } = "string";
    public bool Nullable { get; set; } = true;
    public string Description { get; set; } = string.Empty;
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
}

public class DatConverter
{
    public Dictionary<string, DbFieldDefinition> ColumnMappings { get; private set; } = new();
    public Dictionary<string, List<string>> ClassRequiredFields { get; private set; } = new();
    /// <summary>
    /// Holds the reason when the mapping could not be loaded and stays empty on success. Load
    /// failures never throw; they leave the mappings empty, so sheet headers show raw codes.
    /// </summary>
    public string InitializationError { get; private set; } = string.Empty;
    /// <summary>
    /// A library reference must match this pattern, in which a dot may appear only after the first
    /// character.
    /// </summary>
    private static readonly Regex LibrfRegex = new Regex(@"^[a-zA-Z0-9-_~][a-zA-Z0-9-_\.~]*$", RegexOptions.Compiled);

    public DatConverter()
    {
        // Mappings are loaded once per instance, before any validation or conversion uses them.
        LoadFieldMappings();
    }

    private void LoadFieldMappings()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = "NXConverter.Resources.ToolFields.json";
        try
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) { InitializationError = "Internal Resource not found: " + resourceName; return; }
            using var reader = new StreamReader(stream);
            var jsonContent = reader.ReadToEnd();
            // Case-insensitive property matching lets the JSON keys differ in case from Fields and
            // ClassDefinitions.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var mappingRoot = JsonSerializer.Deserialize<JsonMappingRoot>(jsonContent, options);
            if (mappingRoot?.Fields != null)
            {
                foreach (var kvp in mappingRoot.Fields)
                {
                    ColumnMappings[kvp.Key] = new DbFieldDefinition {
                        DisplayName = kvp.Value.Description, DataType = kvp.Value.Type,
                        IsNullable = kvp.Value.Nullable, Minimum = kvp.Value.Minimum, Maximum = kvp.Value.Maximum
                    };
                }
                ClassRequiredFields = mappingRoot.ClassDefinitions;
            }
        }
        catch (Exception ex) { InitializationError = "Resource Load Error: " + ex.Message; }
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, tagging each with its 1-based line
    /// number. Blank lines are skipped but still counted in the numbering.
    /// </summary>
    public ValidationResult ValidateDatabaseFile(string filePath)
    {
        var results = new ValidationResult();
        if (!File.Exists(filePath)) { results.IsValid = false; results.Errors.Add("File not found."); return results; }
        string currentClass = "Untitled";
        string[]? activeHeaders = null;
        int lineNum = 0;
        // Per-class state: the LIBRF values seen so far, compared ignoring case, plus the column
        // positions from the latest FORMAT line.
        HashSet<string> seenLibrfs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool hasSeqCol = false;
        int librfIdx = -1;
        int rtypeIdx = -1;
        foreach (var line in File.ReadLines(filePath))
        {
            lineNum++;
            var trimmedLine = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmedLine)) continue;
            if (trimmedLine.StartsWith("#CLASS", StringComparison.OrdinalIgnoreCase)) {
                // The prefix is cut by its length, so "#class X" names class "X" like "#CLASS X".
                currentClass = trimmedLine.Substring("#CLASS".Length).Trim();
                // A new class clears all per-class state, so duplicates are detected only within
                // one class, while a second FORMAT in the same class keeps the references already
                // seen.
                seenLibrfs.Clear(); hasSeqCol = false; librfIdx = -1; rtypeIdx = -1; activeHeaders = null;
            }
            else if (trimmedLine.StartsWith("FORMAT", StringComparison.OrdinalIgnoreCase)) {
                // Headers are the whitespace-separated tokens after the keyword, e.g. FORMAT LIBRF
                // RTYPE D gives [LIBRF, RTYPE, D] with LIBRF at index 0.
                activeHeaders = trimmedLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                hasSeqCol = activeHeaders.Contains("SEQ", StringComparer.OrdinalIgnoreCase);
                librfIdx = Array.FindIndex(activeHeaders, h => h.Equals("LIBRF", StringComparison.OrdinalIgnoreCase));
                rtypeIdx = Array.FindIndex(activeHeaders, h => h.Equals("RTYPE", StringComparison.OrdinalIgnoreCase));

                // A missing LIBRF column is reported, but the FORMAT still becomes active, so its
                // DATA rows are still checked for cell count.
                if (librfIdx == -1) {
                    results.Errors.Add($"Line {lineNum}: Required column 'LIBRF' is missing from the FORMAT definition.");
                    results.IsValid = false;
                }
                // Required columns are looked up by the class name exactly as written; a class
                // with no entry in the mapping has no extra required columns.
                if (ClassRequiredFields.TryGetValue(currentClass, out var required)) {
                    foreach (var req in required) {
                        if (!activeHeaders.Contains(req, StringComparer.OrdinalIgnoreCase)) {
                            results.Errors.Add($"Line {lineNum}: Class '{currentClass}' missing required column '{req}'.");
                            results.IsValid = false;
                        }
                    }
                }
            }
            else if (trimmedLine.StartsWith("DATA", StringComparison.OrdinalIgnoreCase)) {
                // The keyword is cut by position from the left-trimmed line, so the next non-blank
                // character must be the first separator. This check runs before the FORMAT check,
                // so it reports even before any FORMAT line.
                var postDataText = line.TrimStart().Substring(4).TrimStart();
                if (postDataText.Length == 0 || postDataText[0] != '|') {
                    results.Errors.Add($"Line {lineNum}: Invalid DATA record. The first non-blank character after 'DATA' must be a '|' symbol.");
                    results.IsValid = false;
                    continue;
                }

                if (activeHeaders == null) {
                    results.Errors.Add($"Line {lineNum}: DATA record found before FORMAT definition.");
                    results.IsValid = false;
                    continue;
                }

                // RAW SPLIT: Do NOT remove empty entries at any index. 
                // This correctly detects adjacent delimiters (e.g. SEQ||LIBRF).
                var rawValues = line.Split('|');
                int physicalCellCount = rawValues.Length - 1; // Exclude the leading 'DATA' marker
                int requiredCellCount = activeHeaders.Length;

                // Example: headers [LIBRF, D] with DATA|T1|5 split into [DATA, T1, 5], which is
                // two cells and passes. A trailing separator, as in DATA|T1|5|, gives three cells
                // and is reported as an additional separator. A row with the wrong count skips the
                // LIBRF checks.
                if (physicalCellCount != requiredCellCount)
                {
                    string errorType = physicalCellCount < requiredCellCount ? "Missing separator '|'" : "Additional separator '|' found";
                    results.Errors.Add($"Line {lineNum}: {errorType} (Expected {requiredCellCount} fields, found {physicalCellCount}).");
                    results.IsValid = false;
                    continue; 
                }

                if (librfIdx >= 0)
                {
                    // Indexes shift by one because rawValues[0] holds the DATA keyword.
                    string librf = rawValues[librfIdx + 1].Trim();
                    string rtype = rtypeIdx >= 0 ? rawValues[rtypeIdx + 1].Trim() : string.Empty;

                    // The LIBRF checks are skipped for every row when the FORMAT has a SEQ column
                    // and for single rows whose RTYPE is exactly 2; an empty LIBRF is never
                    // checked.
                    bool skipLibrfCheck = hasSeqCol || (rtypeIdx >= 0 && rtype == "2");

                    if (!skipLibrfCheck && !string.IsNullOrEmpty(librf))
                    {
                        if (!LibrfRegex.IsMatch(librf))
                        {
                            results.Errors.Add($"Line {lineNum}: Library Reference '{librf}' contains invalid characters. (Only A-Z, 0-9, -, _, ~, . allowed, and cannot start with .).");
                            results.IsValid = false;
                        }
                        // A reference that fails the character check is still recorded, so a later
                        // copy of it is also reported as a duplicate.
                        if (seenLibrfs.Contains(librf))
                        {
                            results.Errors.Add($"Line {lineNum}: Duplicate Library Reference '{librf}' found.");
                            results.IsValid = false;
                        }
                        else { seenLibrfs.Add(librf); }
                    }
                }
            }
            else if (line.Contains('|') && !trimmedLine.StartsWith("#", StringComparison.OrdinalIgnoreCase))
            {
                // Any other line that contains a separator and is not a # comment is an error;
                // other unrecognised lines without a separator are ignored.
                results.Errors.Add($"Line {lineNum}: Malformed record detected. Every data row must explicitly start with the 'DATA' keyword.");
                results.IsValid = false;
                continue;
            }
        }
        return results;
    }

    /// <summary>
    /// One FORMAT block for the workbook. HeaderMetadata holds the lines before FORMAT, and
    /// InternalMetadata holds the comment and blank lines between FORMAT and the first DATA row.
    /// FooterMetadata holds such lines after data began, up to and including an #END_DATA line.
    /// </summary>
    private class DataSection
    {
        public string ClassName { get; set; } = "";
        public string[] Headers { get; set; } = Array.Empty<string>();
        public string HeaderMetadata { get; set; } = "";
        public StringBuilder InternalMetadata { get; set; } = new StringBuilder();
        public StringBuilder FooterMetadata { get; set; } = new StringBuilder();
        public List<string[]> Rows { get; set; } = new List<string[]>();
        public bool HasStartedData { get; set; } = false;
    }

    /// <summary>
    /// Parses the file without validating it, then builds the workbook. Lines that are not DATA
    /// rows, FORMAT or class lines, comments or blanks are dropped.
    /// </summary>
    public byte[] Convert(string inputPath)
    {
        var sections = new List<DataSection>();
        var headerBuilder = new StringBuilder();
        string? currentClass = null;
        DataSection? currentSection = null;
        // Unlike the validator, this pattern accepts spaces between # and CLASS, as in # CLASS
        // Mill, but needs at least one space after CLASS.
        var classRegex = new Regex(@"^#\s*CLASS\s+(.*)", RegexOptions.IgnoreCase);

        foreach (var line in File.ReadLines(inputPath))
        {
            string trimmedLine = line.Trim();
            var match = classRegex.Match(trimmedLine);

            if (match.Success) {
                // A class line closes the open section, so comments that follow it go into the
                // next section's header text.
                currentSection = null;
                currentClass = match.Groups[1].Value.Trim();
                headerBuilder.AppendLine(line.TrimEnd());
            }
            else if (trimmedLine.StartsWith("FORMAT", StringComparison.OrdinalIgnoreCase)) {
                // Example: the lines #CLASS Mill, # note, FORMAT LIBRF D give a section named Mill
                // whose header text is the first two lines and whose headers are [LIBRF, D]. The
                // class is then reset, so a later FORMAT with no new class line is named Untitled.
                currentSection = new DataSection { ClassName = currentClass ?? "Untitled", HeaderMetadata = headerBuilder.ToString().TrimEnd(), Headers = trimmedLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray() };
                sections.Add(currentSection);
                headerBuilder.Clear(); currentClass = null;
            }
            else {
                // An end marker closes a section only after its first DATA row, and this prefix
                // match is case-sensitive.
                if ((trimmedLine.StartsWith("#END_DATA") || trimmedLine.StartsWith("#ENDDATA")) && currentSection != null && currentSection.HasStartedData) {
                    currentSection.FooterMetadata.AppendLine(line.TrimEnd()); 
                    currentSection = null; continue;
                }
                // A DATA row with no open section falls through and is dropped. Values are trimmed
                // and the keyword cell is removed, e.g. DATA| T1 | 5 gives [T1, 5].
                if (trimmedLine.StartsWith("DATA", StringComparison.OrdinalIgnoreCase) && trimmedLine.Substring(4).TrimStart().StartsWith("|") && currentSection != null) {
                    currentSection.HasStartedData = true;
                    currentSection.Rows.Add(line.Split('|').Select(v => v.Trim()).Skip(1).ToArray());
                }
                else if (trimmedLine.StartsWith("#") || string.IsNullOrWhiteSpace(trimmedLine)) {
                    if (currentSection != null) {
                        if (currentSection.HasStartedData) currentSection.FooterMetadata.AppendLine(line.TrimEnd());
                        else currentSection.InternalMetadata.AppendLine(line.TrimEnd());
                    }
                    else headerBuilder.AppendLine(line.TrimEnd());
                }
            }
        }
        // A file with no FORMAT line has no sections and is rejected here.
        if (sections.Count == 0) throw new Exception("The source file contains no valid tool data sections (missing #CLASS or FORMAT headers).");
        
        using var wb = new XLWorkbook();
        foreach (var section in sections) {
            var ws = wb.Worksheets.Add(GetSafeName(wb, section.ClassName));
            // Row 1 keeps the three metadata texts in A1, B1 and C1 and is hidden, so the sheet
            // shows only headers and data.
            ws.Cell(1, 1).Value = section.HeaderMetadata; 
            ws.Cell(1, 2).Value = section.InternalMetadata.ToString().TrimEnd(); 
            ws.Cell(1, 3).Value = section.FooterMetadata.ToString().TrimEnd();
            ws.Row(1).Hide();
            
            for (int i = 0; i < section.Headers.Length; i++) {
                var colName = section.Headers[i];
                // Row 2 shows each column's display name when its code has a mapping, and the code
                // itself otherwise.
                ws.Cell(2, i + 1).Value = ColumnMappings.ContainsKey(colName) ? ColumnMappings[colName].DisplayName : colName;
            }
            for (int r = 0; r < section.Rows.Count; r++) {
                // Data starts on row 3. Values beyond the header count are dropped, and a short
                // row leaves its remaining cells empty.
                for (int c = 0; c < Math.Min(section.Rows[r].Length, section.Headers.Length); c++) {
                    var cell = ws.Cell(r + 3, c + 1);
                    var rawValue = section.Rows[r][c];
                    var headerKey = section.Headers[c];
                    if (ColumnMappings.TryGetValue(headerKey, out var def)) {
                        SetCellValue(cell, rawValue, def.DataType);
                    }
                    else {
                        cell.Value = rawValue;
                    }
                }
            }
            if (section.Rows.Count > 0 && section.Headers.Length > 0) {
                // The table spans the header row through the last data row, e.g. 5 rows and 4
                // headers give A2:D7. A sheet with no rows or no headers gets no table.
                ws.Range(2, 1, section.Rows.Count + 2, section.Headers.Length).CreateTable().Theme = XLTableTheme.TableStyleMedium2;
            }
            // Freezing two rows keeps the hidden metadata row and the header row fixed while
            // scrolling.
            ws.SheetView.FreezeRows(2);
            // Widths are fitted to rows 2 onward only, so the long metadata text in row 1 does not
            // widen columns. Each used column then gets 3 extra units, with a floor of 12.
            ws.Columns().AdjustToContents(2, section.Rows.Count + 2);
            foreach (var column in ws.ColumnsUsed()) {
                column.Width += 3.0; 
                if (column.Width < 12.0) column.Width = 12.0;
            }
        }
        // The workbook is saved to memory and returned as bytes, and the caller writes the file.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Sheet names are cut to the 31-character limit. A clash in any letter case adds _1, _2 and so
    /// on, cutting the base again so the result stays within 31 characters.
    /// </summary>
    private string GetSafeName(XLWorkbook wb, string name)
    {
        string baseName = name.Length > 31 ? name.Substring(0, 31) : name;
        string final = baseName;
        int i = 1;
        while (wb.Worksheets.Any(x => x.Name.Equals(final, StringComparison.OrdinalIgnoreCase))) {
            string suffix = $"_{i++}";
            // Example: a clash on Mill gives Mill_1, then Mill_2. A 31-character name that clashes
            // becomes its first 29 characters plus _1.
            final = baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) + suffix : baseName + suffix;
        }
        return final;
    }

    private void SetCellValue(IXLCell cell, string value, string type)
    {
        // A null value is stored as an empty string.
        cell.SetValue(value ?? string.Empty);
    }
}
