/*
 * Exercises DatConverter and XlsxConverter on a small two-class tool library. It checks the shape
 * of the workbook written from a DAT file, a round trip back to DAT, culture-independent numbers,
 * and the validation messages for malformed DAT text and edited workbooks. Each test writes into
 * its own temporary directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using NXConverter.Services;
using Xunit;

namespace NXConverter.Tests;

/// <summary>
/// The converters as CliHandler and MainView call them once the licence check has passed.
/// </summary>
public class ConverterTests
{
    /// <summary>
    /// Holds the cases the tests rely on: comments before the first class, a comment between FORMAT
    /// and the data, and an empty description and holder in EM_6. It also has a drilling class
    /// whose SEQ column lets DR_5 repeat.
    /// </summary>
    public const string SampleDat =
        "# Tool library for tests\n" +
        "# Units: mm\n" +
        "\n" +
        "#CLASS MILLING_TOOL\n" +
        "FORMAT LIBRF T ST DESCR DIA HLD\n" +
        "# mill rows follow\n" +
        "DATA | EM_10 | 2 | 1 | End mill 10 | 10.5 | H1\n" +
        "DATA | EM_6  | 2 | 1 |             | 6    |\n" +
        "#END_DATA\n" +
        "\n" +
        "#CLASS DRILLING_TOOL\n" +
        "FORMAT SEQ LIBRF T ST DIA RTYPE\n" +
        "DATA | 1 | DR_5 | 3 | 0 | 5.0 | 1\n" +
        "DATA | 2 | DR_5 | 3 | 0 | 5.5 | 2\n" +
        "#END_DATA\n";

    private readonly DatConverter _dat = new();

    /// <summary>
    /// Uses a fresh temporary directory per call, so the tools.dat name never collides between
    /// tests.
    /// </summary>
    private string WriteDat(string content)
    {
        var path = Path.Combine(TestSetup.TempDir(), "tools.dat");
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Convert returns the workbook as bytes; they are saved beside the DAT file with the extension
    /// changed to .xlsx.
    /// </summary>
    private string DatToXlsx(string datPath)
    {
        var xlsx = Path.ChangeExtension(datPath, ".xlsx");
        File.WriteAllBytes(xlsx, _dat.Convert(datPath));
        return xlsx;
    }

    [Fact]
    public void Dat_to_xlsx_writes_a_sheet_per_section_with_metadata_headers_and_values()
    {
        Assert.Empty(_dat.InitializationError);

        using var wb = new XLWorkbook(DatToXlsx(WriteDat(SampleDat)));

        Assert.Equal(new[] { "MILLING_TOOL", "DRILLING_TOOL" }, wb.Worksheets.Select(w => w.Name));
        var mill = wb.Worksheet(1);
        // Hidden row 1 keeps what is neither a column nor a value. Cell 1 has every line up to the
        // #CLASS line, cell 2 has the comment after FORMAT, and cell 3 has the closing #END_DATA.
        Assert.True(mill.Row(1).IsHidden);
        Assert.Equal("# Tool library for tests\n# Units: mm\n\n#CLASS MILLING_TOOL", mill.Cell(1, 1).GetString().Replace("\r", ""));
        Assert.Equal("# mill rows follow", mill.Cell(1, 2).GetString());
        Assert.Equal("#END_DATA", mill.Cell(1, 3).GetString());
        // FORMAT codes become readable headers in row 2; a code with no readable name, such as
        // HLD, keeps its code.
        Assert.Equal(new[] { "Library Reference", "Type", "Subtype", "Description", "Diameter", "HLD" },
            Enumerable.Range(1, 6).Select(c => mill.Cell(2, c).GetString()));
        // Row 3 holds the first DATA line, with the padding around each '|' trimmed.
        Assert.Equal(new[] { "EM_10", "2", "1", "End mill 10", "10.5", "H1" }, Enumerable.Range(1, 6).Select(c => mill.Cell(3, c).GetString()));
        Assert.Equal("", mill.Cell(4, 4).GetString());
        Assert.Equal(new[] { "Sequence", "Library Reference" }, new[] { wb.Worksheet(2).Cell(2, 1).GetString(), wb.Worksheet(2).Cell(2, 2).GetString() });
    }

    /// <summary>DATA and FORMAT lines compared by their values; every other line as it is.</summary>
    private static string[] Normalize(string text) => text.Replace("\r", "").Split('\n')
        .Where(l => l.Trim().Length > 0)
        .Select(l => l.StartsWith("DATA") ? string.Join("|", l.Split('|').Select(v => v.Trim()))
                   : l.StartsWith("FORMAT") ? string.Join(" ", l.Split(' ', StringSplitOptions.RemoveEmptyEntries)) : l)
        .ToArray();

    [Fact]
    public void Round_trip_gives_back_the_classes_columns_values_and_comments()
    {
        var datPath = WriteDat(SampleDat);
        var xlsx = DatToXlsx(datPath);
        var converter = new XlsxConverter(_dat);
        // Both directions are validated: the generated workbook before it is converted back, and
        // the resulting text as a DAT file.
        var xlsxCheck = converter.ValidateXlsxFile(xlsx);
        Assert.True(xlsxCheck.IsValid, xlsxCheck.ErrorMessage);

        var back = Path.Combine(Path.GetDirectoryName(datPath)!, "back.dat");
        File.WriteAllText(back, converter.Convert(xlsx));

        var datCheck = _dat.ValidateDatabaseFile(back);
        Assert.True(datCheck.IsValid, datCheck.ErrorMessage);
        // The comparison is normalized, so only padding and blank lines may differ; for example,
        // 'DATA | EM_6  | 2' and 'DATA|EM_6|2' count as equal.
        Assert.Equal(Normalize(SampleDat), Normalize(File.ReadAllText(back)));
    }

    [Fact]
    public void A_number_typed_in_excel_comes_back_as_invariant_text_and_empty_rows_are_left_out()
    {
        var xlsx = DatToXlsx(WriteDat(SampleDat));
        using (var wb = new XLWorkbook(xlsx)) {
            // Cell 3,5 is the Diameter of EM_10, now stored as a real number; row 4, the EM_6 row,
            // is emptied.
            wb.Worksheet(1).Cell(3, 5).Value = 12.25;
            wb.Worksheet(1).Row(4).Clear();
            wb.Save();
        }
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, a number formatted with the current culture would read 12,25, so the
        // expected 12.25 shows that the invariant culture is used. Single also proves the emptied
        // EM_6 row left no DATA line.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try {
            var lines = Normalize(new XlsxConverter(_dat).Convert(xlsx));
            Assert.Equal("DATA|EM_10|2|1|End mill 10|12.25|H1", lines.Single(l => l.Contains("EM_")));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>
    /// Each case pairs DAT text with the message it must produce, or null when it must pass.
    /// References repeat case-insensitively, as ab and AB do, while a SEQ or RTYPE column allows
    /// repeats. Each #CLASS starts anew and needs its own FORMAT.
    /// </summary>
    [Theory]
    [InlineData("FORMAT T ST\nDATA | 1 | 2", "Required column 'LIBRF' is missing")]
    [InlineData("#CLASS MILLING_TOOL\nFORMAT LIBRF T ST\nDATA | a | 1 | 2", "Class 'MILLING_TOOL' missing required column 'DIA'")]
    [InlineData("DATA | a", "DATA record found before FORMAT")]
    [InlineData("FORMAT LIBRF T\nDATA a | 1", "must be a '|' symbol")]
    [InlineData("FORMAT LIBRF T\nDATA | a", "Missing separator '|' (Expected 2 fields, found 1)")]
    [InlineData("FORMAT LIBRF T\nDATA | a | 1 |", "Additional separator '|' found (Expected 2 fields, found 3)")]
    [InlineData("FORMAT LIBRF T\na | 1", "Every data row must explicitly start with the 'DATA' keyword")]
    [InlineData("FORMAT LIBRF T\nDATA | .abc | 1", "Library Reference '.abc' contains invalid characters")]
    [InlineData("FORMAT LIBRF T\nDATA | ab | 1\nDATA | AB | 2", "Line 3: Duplicate Library Reference 'AB'")]
    [InlineData("FORMAT SEQ LIBRF\nDATA | 1 | ab\nDATA | 2 | ab", null)]
    [InlineData("FORMAT LIBRF RTYPE\nDATA | ab | 1\nDATA | ab | 2\nDATA | .x | 2", null)]
    [InlineData("#CLASS A\nFORMAT LIBRF\nDATA | ab\n#CLASS B\nFORMAT LIBRF\nDATA | ab", null)]
    [InlineData("#CLASS A\nFORMAT LIBRF\nDATA | ab\n#CLASS B\nDATA | cd", "Line 5: DATA record found before FORMAT")]
    public void Dat_validation_rules(string content, string? expectedError)
    {
        var result = _dat.ValidateDatabaseFile(WriteDat(content));

        // IsValid must agree with whether an error was expected; the message need only contain the
        // expected text.
        Assert.Equal(expectedError == null, result.IsValid);
        if (expectedError != null) Assert.Contains(expectedError, result.ErrorMessage);
    }

    [Fact]
    public void Xlsx_validation_reports_every_problem_of_a_workbook_with_sheet_row_and_column()
    {
        var path = Path.Combine(TestSetup.TempDir(), "edited.xlsx");
        using (var wb = new XLWorkbook()) {
            // Each sheet triggers a different check. NoHeader has an empty row 2, and NoLibrf has
            // headers without LIBRF. MILLING_TOOL takes its class from the sheet name, and Sheet4
            // takes DRILLING_TOOL from its row 1 #CLASS line.
            wb.AddWorksheet("NoHeader").Cell(3, 1).Value = "x";
            wb.AddWorksheet("NoLibrf").Cell(2, 1).Value = "Type";
            var mill = wb.AddWorksheet("MILLING_TOOL");
            mill.Cell(2, 1).Value = "Library Reference"; mill.Cell(2, 2).Value = "Type"; mill.Cell(2, 3).Value = "Subtype";
            mill.Cell(3, 1).Value = " "; mill.Cell(3, 2).Value = "x"; mill.Cell(3, 3).Value = 1.5;
            var drill = wb.AddWorksheet("Sheet4");
            drill.Cell(1, 1).Value = "# drills\n#CLASS DRILLING_TOOL";
            drill.Cell(2, 1).Value = "LIBRF"; drill.Cell(2, 2).Value = "Diameter"; drill.Cell(2, 3).Value = "Number of Flutes";
            drill.Cell(3, 1).Value = "D1"; drill.Cell(3, 2).Value = -1; drill.Cell(3, 3).Value = 100;
            drill.Cell(4, 1).Value = "D2"; drill.Cell(4, 2).Value = "abc"; drill.Cell(4, 3).Value = 2;
            wb.SaveAs(path);
        }

        var result = new XlsxConverter(_dat).ValidateXlsxFile(path);

        Assert.False(result.IsValid);
        // All problems are collected, not just the first. They are listed per sheet, with
        // sheet-level messages before row messages in row then column order, and a blank ' '
        // counts as no value.
        Assert.Equal(new[] {
            "Sheet 'NoHeader': Row 2 holds no column headers.",
            "Sheet 'NoLibrf': Required column 'LIBRF' is missing.",
            "Sheet 'MILLING_TOOL': Class 'MILLING_TOOL' missing required column 'DIA'.",
            "Sheet 'MILLING_TOOL', row 3, column 'Library Reference': A value is required.",
            "Sheet 'MILLING_TOOL', row 3, column 'Type': 'x' is not a whole number.",
            "Sheet 'MILLING_TOOL', row 3, column 'Subtype': '1.5' is not a whole number.",
            "Sheet 'Sheet4': Class 'DRILLING_TOOL' missing required column 'T'.",
            "Sheet 'Sheet4': Class 'DRILLING_TOOL' missing required column 'ST'.",
            "Sheet 'Sheet4', row 3, column 'Diameter': -1 is below the minimum of 0.",
            "Sheet 'Sheet4', row 3, column 'Number of Flutes': 100 is above the maximum of 99.",
            "Sheet 'Sheet4', row 4, column 'Diameter': 'abc' is not a number.",
        }, result.Errors);
    }

    [Fact]
    public void Xlsx_validation_refuses_a_missing_file_and_one_that_is_not_a_workbook()
    {
        var converter = new XlsxConverter(_dat);
        var notWorkbook = Path.Combine(TestSetup.TempDir(), "text.xlsx");
        File.WriteAllText(notWorkbook, SampleDat);

        // A missing file gives exactly one error; a text file named .xlsx fails when opened as a
        // workbook.
        Assert.Equal(new[] { "File not found." }, converter.ValidateXlsxFile(notWorkbook + ".gone").Errors);
        var result = converter.ValidateXlsxFile(notWorkbook);
        Assert.False(result.IsValid);
        Assert.StartsWith("Not a readable Excel workbook", result.ErrorMessage);
    }
}
