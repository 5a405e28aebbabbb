using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NXConverter.Services; // Required for License Check

namespace NXConverter.Views;

public partial class BugReportWindow : Window
{
    // HOSTING: Ensure you replace the form ID placeholder with your actual Formspree endpoint ID.
    // This endpoint handles the backend delivery of email without credentials in the app.
    private const string REPORT_ENDPOINT = "https://formspree.io/f/YOUR_FORM_ID";

    public BugReportWindow()
    {
        InitializeComponent();
    }

    private async void OnSubmitClick(object? sender, RoutedEventArgs e)
    {
        // Validation
        if (string.IsNullOrWhiteSpace(SubjectBox.Text))
        {
            SubjectBox.BorderBrush = Brushes.Red;
            return;
        }

        // Validation stops at the first empty field, so only one box is outlined red per click. A
        // red border is not cleared once the text is corrected.
        if (string.IsNullOrWhiteSpace(DescriptionBox.Text))
        {
            DescriptionBox.BorderBrush = Brushes.Red;
            return;
        }

        // The button is disabled before awaiting so a second click cannot post a duplicate report
        // while the first is in flight.
        SubmitBtn.IsEnabled = false;
        SubmitBtn.Content = "Sending...";

        bool success = await SendToDeveloper();

        if (success)
        {
            // Show the success toast at the top
            if (SuccessNotification != null)
                SuccessNotification.IsVisible = true;

            // Give the user time to read the confirmation before closing
            await Task.Delay(1500); 
            // This runs 1.5 seconds after the success toast is shown.
            Close();
        }
        else
        {
            // The button is re-enabled only on failure. On success the window closes instead.
            SubmitBtn.IsEnabled = true;
            SubmitBtn.Content = "Retry Send";
            SubmitBtn.Background = Brushes.DarkRed;
        }
    }

    // Helper to bridge the License check into the bug report data
    private async Task<bool> CheckLicense()
    {
        return LicenseManager.IsLicensed();
    }

    /// <summary>
    /// Sends a JSON payload to Formspree for email delivery.
    /// </summary>
    private async Task<bool> SendToDeveloper()
    {
        try
        {
            using var client = new HttpClient();

            // Gather logs only if checkbox is checked
            var logs = "User opted out of including logs.";
            // IsChecked is a nullable bool, so the indeterminate state counts as unchecked.
            if (IncludeLogsCheck.IsChecked == true)
            {
                // Find the MainView to get the live Log Entries
                var mainWin = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (mainWin?.Content is MainView mv)
                {
                    // Logs are read from the live main view at send time. If the main window's
                    // content is not a MainView, the opt-out text is sent even when the box is
                    // checked.
                    logs = string.Join(Environment.NewLine, mv.LogEntries.Select(l => l.Message));
                }
            }

            // Capture UI values before moving to background/API Task
            var userEmail = string.IsNullOrWhiteSpace(UserEmailBox.Text) ? "anonymous@reports.example" : UserEmailBox.Text;
            var finalSubject = "[BUG REPORT] " + SubjectBox.Text;
            var detailedDescription = DescriptionBox.Text;

            // Check License status via LicenseManager
            bool licensed = await CheckLicense();

            // Construct JSON payload
            var reportData = new
            {
                email = userEmail,
                _subject = finalSubject,
                message = detailedDescription,
                diagnosticLog = logs,
                version = "1.0.0.1", 
                isLicensed = licensed,
                licenseKey = SettingsManager.Current.LicenseKey, // Send current key if available
                timeSent = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            var json = JsonSerializer.Serialize(reportData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // Post to Endpoint
            var response = await client.PostAsync(Environment.GetEnvironmentVariable("DATCONVERTER_REPORT_ENDPOINT") ?? REPORT_ENDPOINT, content);
            // Any HTTP response counts as a result here, so a non-2xx status yields false and the
            // retry state. It does not throw.
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Any exception, including network failure, timeout or a serialization error, is
            // swallowed and reported as a failed send. The user only sees the Retry button.
            return false;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
