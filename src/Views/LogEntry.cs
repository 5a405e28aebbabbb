/*
 * Holds one log line's text and the brush it is drawn with, black by default.
 */
using Avalonia.Media;

namespace NXConverter.Views;

public class LogEntry
{
    public string Message { get; set; } = string.Empty;
    public IBrush Color { get; set; } = Brushes.Black;
}
