/*
 * Parses command-line options and input paths, then converts each input: .dat files become .xlsx
 * workbooks and other files go through the xlsx converter to .dat text. Run checks for help first,
 * then the stored license, then reads flags into fields that ProcessSingleFile and Log use for the
 * rest of the run. Each file is validated before conversion and its output path is chosen from the
 * -o value and the number of inputs. Per-file failures are logged and counted, not thrown, and the
 * exit code reports whether every file succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace NXConverter.Services
{
    public class CliHandler
    {
        private readonly DatConverter _datConverter = new DatConverter();
        private readonly XlsxConverter _xlsxConverter;
        /// <summary>
        /// Options parsed by Run. _outTarget and _logPath are assigned only when their flag has a
        /// following value, so on a reused instance an earlier value stays, while the four flags
        /// are reassigned on every call.
        /// </summary>
        private string? _logPath;
        private string? _outTarget;
        private bool _forceOverwrite;
        private bool _datOnly;
        private bool _xlsxOnly;
        private bool _isQuiet;

        public CliHandler()
        {
            // The _datConverter field initializer runs before this body, so the xlsx converter
            // receives a ready instance and both share the same field mappings.
            _xlsxConverter = new XlsxConverter(_datConverter);
        }

        public async Task<int> Run(string[] args)
        {
            // Lowercased copies are used only to recognise flags; option values and input paths
            // are read from the original args so their case is kept.
            var cleanArgs = args.Select(a => a.Trim().ToLowerInvariant()).ToArray();

            if (cleanArgs.Any(a => a == "--help" || a == "-h" || a == "/?"))
            {
                PrintHelp();
                return 0;
            }

            // The license is checked before any option is parsed, so on a first run _logPath is
            // still unset and this failure is written only to the console.
            var (isValid, _, _) = LicenseManager.ValidateLicense(SettingsManager.Current.LicenseKey);
            if (!isValid)
            {
                Log("[LICENSE] Invalid or missing license.", isError: true);
                return 1;
            }

            var inputPaths = new List<string>();
            _forceOverwrite = cleanArgs.Contains("-y") || cleanArgs.Contains("--overwrite");
            _datOnly = cleanArgs.Contains("-dat") || cleanArgs.Contains("--dat");
            _xlsxOnly = cleanArgs.Contains("-xlsx") || cleanArgs.Contains("--xlsx");
            _isQuiet = cleanArgs.Contains("--quiet") || cleanArgs.Contains("-q");

            // The value after -o or --output is read from args at the same position. If the flag
            // is the last argument, no target is set and output goes beside each input.
            int outIdx = Array.FindIndex(cleanArgs, a => a == "-o" || a == "--output");
            if (outIdx >= 0 && outIdx + 1 < args.Length)
            {
                _outTarget = args[outIdx + 1];
            }

            int logIdx = Array.IndexOf(cleanArgs, "--log");
            if (logIdx >= 0 && logIdx + 1 < args.Length)
            {
                _logPath = args[logIdx + 1];
            }

            // This second pass collects inputs. Flags are skipped, and for -o, --output and --log
            // the following value is skipped too, so an option value is never taken as an input
            // path.
            for (int i = 0; i < args.Length; i++)
            {
                string raw = args[i].Trim();
                string lower = raw.ToLowerInvariant();

                if (raw.StartsWith("-"))
                {
                    if (lower == "-o" || lower == "--output" || lower == "--log")
                    {
                        i++;
                    }
                    continue;
                }

                // A directory is searched only at its top level. With both -dat and -xlsx set,
                // neither pattern is searched and every named file is filtered out, so Run ends
                // with the no-input error.
                if (Directory.Exists(raw))
                {
                    if (!_xlsxOnly) inputPaths.AddRange(Directory.GetFiles(raw, "*.dat"));
                    if (!_datOnly) inputPaths.AddRange(Directory.GetFiles(raw, "*.xlsx"));
                }
                else if (File.Exists(raw))
                {
                    // Without -dat or -xlsx any existing file is accepted; ProcessSingleFile sends
                    // every extension other than .dat down the xlsx branch.
                    string ext = Path.GetExtension(raw).ToLower();
                    if (_datOnly && ext != ".dat") continue;
                    if (_xlsxOnly && ext != ".xlsx") continue;
                    inputPaths.Add(raw);
                }
            }

            if (!inputPaths.Any())
            {
                Log("No valid input files found. Use -h to see usage.", isError: true);
                return 1;
            }

            if (!_isQuiet) Log($"[CLI] Processing {inputPaths.Count} file(s)...");

            // One failing file does not stop the batch: its exception is logged and the loop moves
            // on.
            int successCount = 0;
            foreach (var path in inputPaths)
            {
                try
                {
                    if (await ProcessSingleFile(path, inputPaths.Count == 1, inputPaths)) successCount++;
                }
                catch (Exception ex)
                {
                    Log($"[ERROR] {Path.GetFileName(path)}: {ex.Message}", isError: true);
                }
            }

            if (!_isQuiet) Log($"[CLI] Completed. Success: {successCount}/{inputPaths.Count}");
            // The exit code is 0 only when every input converted; a skipped or failed file gives
            // 1. Example: 3 inputs with one skipped because its output exists gives Success: 2/3
            // and exit code 1.
            return successCount == inputPaths.Count ? 0 : 1;
        }

        private async Task<bool> ProcessSingleFile(string path, bool isSingleInput, List<string> inputPaths)
        {
            // The output extension is the opposite of the input's: .dat becomes .xlsx and anything
            // else becomes .dat.
            string ext = Path.GetExtension(path).ToLower();
            string targetExt = ext == ".dat" ? ".xlsx" : ".dat";
            string finalDest;

            // Without -o the output sits beside the input, e.g. in/tools.dat gives in/tools.xlsx.
            if (string.IsNullOrEmpty(_outTarget))
            {
                finalDest = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.ChangeExtension(Path.GetFileName(path), targetExt));
            }
            else
            {
                // With one input, a -o value that is not an existing folder and does not end in
                // the separator is the exact output file, used as given. Otherwise it is a folder,
                // created if needed, and each output takes its input's name with the swapped
                // extension, e.g. -o out with a.dat and b.xlsx gives out/a.xlsx and out/b.dat.
                if (isSingleInput && !Directory.Exists(_outTarget) && !_outTarget.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    finalDest = _outTarget;
                }
                else
                {
                    if (!Directory.Exists(_outTarget)) Directory.CreateDirectory(_outTarget);
                    finalDest = Path.Combine(_outTarget, Path.ChangeExtension(Path.GetFileName(path), targetExt));
                }
            }

            // Without -y an existing output is never replaced, and even with -y one that is also an
            // input is not, so that input is not lost; the file is reported as skipped, not as an error.
            if (File.Exists(finalDest) && (!_forceOverwrite || inputPaths.Any(p => Path.GetFullPath(p).Equals(Path.GetFullPath(finalDest), StringComparison.OrdinalIgnoreCase))))
            {
                Log($"[SKIP] {Path.GetFileName(finalDest)} exists.");
                return false;
            }

            // Quiet mode hides only progress lines; skip, failure and error messages still print.
            if (!_isQuiet) Log($"[CONVERT] {Path.GetFileName(path)} -> {Path.GetFileName(finalDest)}");

            if (ext == ".dat")
            {
                // A file that fails validation is reported and counted as unsuccessful without
                // throwing, and nothing is written.
                var v = _datConverter.ValidateDatabaseFile(path);
                if (!v.IsValid) { Log($"[FAIL] {Path.GetFileName(path)}: {v.ErrorMessage}", isError: true); return false; }
                // The .dat branch yields workbook bytes, which are written as binary.
                var bytes = _datConverter.Convert(path);
                await File.WriteAllBytesAsync(finalDest, bytes);
            }
            else
            {
                var v = _xlsxConverter.ValidateXlsxFile(path);
                if (!v.IsValid) { Log($"[FAIL] {Path.GetFileName(path)}: {v.ErrorMessage}", isError: true); return false; }
                // The xlsx branch yields text, which File.WriteAllTextAsync writes as UTF-8.
                var text = _xlsxConverter.Convert(path);
                await File.WriteAllTextAsync(finalDest, text);
            }
            return true;
        }

        private void Log(string message, bool isError = false)
        {
            // Each line is stamped with the local time to the second.
            string formatted = $"[{DateTime.Now:HH:mm:ss}] {message}";

            // Red is set only for errors and reset right after, so later console output keeps its
            // normal color.
            if (isError) Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(formatted);
            if (isError) Console.ResetColor();

            // Every message is also appended to the --log file when one was given. A failed write
            // there is ignored, so logging cannot abort a conversion.
            if (!string.IsNullOrEmpty(_logPath)) try { File.AppendAllText(_logPath, formatted + Environment.NewLine); } catch { }
        }

        public void PrintHelp()
        {
            // The version comes from the assembly's informational version attribute and falls back
            // to 1.0.0 when the attribute is absent.
            var v = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
            Console.WriteLine($"\nDatConverter CLI v{v}");
            Console.WriteLine("--------------------------------------------");
            Console.WriteLine("Usage: DatConverter.exe [input] [options]");
            Console.WriteLine("\nOptions:");
            Console.WriteLine("  -o, --output <p>   Output path or folder.");
            Console.WriteLine("  -y, --overwrite    Skip overwrite prompts.");
            Console.WriteLine("  -q, --quiet        Minimal output.");
            Console.WriteLine("  --log <path>       Write output to log file.");
            Console.WriteLine("  -dat               Process .dat files only.");
            Console.WriteLine("  -xlsx              Process .xlsx files only.");
        }
    }
}
