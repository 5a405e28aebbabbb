/*
 * Checks a licence key with LicenseManager.ValidateLicense and switches the window between an
 * input panel and a success panel. When the window opens, a valid saved key goes straight to the
 * success view. Activating a valid key saves it through SettingsManager before its details are
 * shown, and switching licence clears the saved key and brings back the input panel. Editing the
 * key box removes the red border and error text left by a failed attempt.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using NXConverter.Services;
using System;

namespace NXConverter.Views
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();

            var savedKey = SettingsManager.Current.LicenseKey;
            if (!string.IsNullOrEmpty(savedKey))
            {
                var existing = LicenseManager.ValidateLicense(savedKey);
                if (existing.IsValid && existing.Info != null)
                {
                    ShowSuccessState(existing.Info);
                }
            }
            
            LicenseKeyBox.TextChanged += (s, e) =>
            {
                LicenseKeyBox.BorderBrush = null;
                if (ErrorMessage != null)
                {
                    ErrorMessage.IsVisible = false;
                }
            };
        }

        private void OnActivateClick(object? sender, RoutedEventArgs e)
        {
            // Null text becomes empty and surrounding whitespace is removed, so the same trimmed
            // key is both validated and saved.
            var key = LicenseKeyBox.Text?.Trim() ?? string.Empty;
            var result = LicenseManager.ValidateLicense(key);

            if (result.IsValid && result.Info != null)
            {
                // The key is stored only after validation succeeds, so a rejected key never
                // replaces the saved one.
                SettingsManager.Current.LicenseKey = key;
                SettingsManager.Save();
                ShowSuccessState(result.Info);
            }
            else
            {
                LicenseKeyBox.BorderBrush = Brushes.Red;
                if (ErrorMessage != null)
                {
                    ErrorMessage.Text = result.StatusMessage;
                    ErrorMessage.IsVisible = true;
                }
            }
        }

        private void ShowSuccessState(LicenseInfo data)
        {
            InputPanel.IsVisible = false;
            SuccessPanel.IsVisible = true;
            
            SuccessEmail.Text = data.email;
            
            // If expires_at does not parse, the expiry text and colour are left as they were.
            if (DateTime.TryParse(data.expires_at, out var expires))
            {
                // A year of 9999 or later counts as a lifetime licence.
                if (expires.Year >= 9999)
                {
                    SuccessExpiry.Text = "Permanent (Lifetime License)";
                    SuccessExpiry.Foreground = Brushes.DarkGreen;
                }
                else
                {
                    // Days counts whole days only, so an expiry 2.9 days away gives 2 and shows in
                    // red; a past expiry is clamped to 0.
                    var daysRemaining = (expires - DateTime.Now).Days;
                    if (daysRemaining < 0) daysRemaining = 0;
                    SuccessExpiry.Text = $"{daysRemaining} days remaining (Expires {expires:yyyy-MM-dd})";
                    SuccessExpiry.Foreground = daysRemaining <= 2 ? Brushes.Red : Brushes.DimGray;
                }
            }

            Title = "License Information";
        }

        private void OnSwitchLicenseClick(object? sender, RoutedEventArgs e)
        {
            // Clearing and saving the key means the next window skips the saved-key check.
            SettingsManager.Current.LicenseKey = string.Empty;
            SettingsManager.Save();
            
            SuccessPanel.IsVisible = false;
            InputPanel.IsVisible = true;
            LicenseKeyBox.Text = string.Empty;
            Title = "Product License";
            LicenseKeyBox.Focus();
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
