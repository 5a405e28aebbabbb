/*
 * Holds the outcome of checking a spreadsheet: a validity flag, the collected errors, and those
 * errors joined by newlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace NXConverter.Services;

public class XlsxValidationResult
{
    public bool IsValid { get; set; } = true;
    public List<string> Errors { get; set; } = new();
    public string ErrorMessage => string.Join(Environment.NewLine, Errors);
}
