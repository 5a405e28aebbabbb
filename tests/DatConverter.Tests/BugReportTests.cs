/*
 * Drives the bug-report window end to end against a local HTTP listener. An empty subject is
 * refused in place. A filled report is posted as JSON and closes the window. A server error leaves
 * the window open with a retry button.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using NXConverter.Views;
using Xunit;

namespace NXConverter.Tests;

public class BugReportTests
{
    /// <summary>
    /// Polls every 25 ms for at most 400 tries, about ten seconds, then asserts the condition once
    /// more so that a timeout fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 400 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task Submit_a_problem_posts_its_report_to_the_endpoint_setting()
    {
        // Port 0 lets the system choose a free loopback port; the probe is stopped at once so the
        // HttpListener below can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var reports = new ConcurrentQueue<string>();
        var status = 200;
        // Keeps each request body for the asserts and answers with whatever status holds at that
        // moment, so setting it to 500 later makes only the later reports fail.
        _ = Task.Run(async () => {
            while (listener.IsListening) {
                var context = await listener.GetContextAsync();
                reports.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("DATCONVERTER_REPORT_ENDPOINT", $"http://127.0.0.1:{port}/f/test");
        var main = new MainWindow();
        main.Show();
        BugReportWindow OpenReport() {
            TestSetup.Click(WindowTests.MenuEntry(main, "_Submit a Problem..."), MenuItem.ClickEvent);
            return (BugReportWindow)main.OwnedWindows.Single();
        }
        try {
            var window = OpenReport();
            var send = window.FindControl<Button>("SubmitBtn")!;
            TestSetup.Click(send, Button.ClickEvent);
            // The empty subject is marked red and nothing is sent, which is why the count at the
            // end is 2 and not 3.
            Assert.Same(Brushes.Red, window.FindControl<TextBox>("SubjectBox")!.BorderBrush);

            window.FindControl<TextBox>("SubjectBox")!.Text = "Crash on open";
            window.FindControl<TextBox>("DescriptionBox")!.Text = "It stops at row 3.";
            TestSetup.Click(send, Button.ClickEvent);
            await WaitUntil(() => window.FindControl<Border>("SuccessNotification")!.IsVisible);

            var report = JsonDocument.Parse(Assert.Single(reports)).RootElement;
            Assert.Equal("[BUG REPORT] Crash on open", report.GetProperty("_subject").GetString());
            Assert.Equal("It stops at row 3.", report.GetProperty("message").GetString());
            Assert.False(report.GetProperty("isLicensed").GetBoolean());
            // After a successful send the window hides itself.
            await WaitUntil(() => !window.IsVisible);

            status = 500;
            var retry = OpenReport();
            retry.FindControl<TextBox>("SubjectBox")!.Text = "Again";
            retry.FindControl<TextBox>("DescriptionBox")!.Text = "Still.";
            var retrySend = retry.FindControl<Button>("SubmitBtn")!;
            TestSetup.Click(retrySend, Button.ClickEvent);
            await WaitUntil(() => (string?)retrySend.Content == "Retry Send");
            Assert.True(retry.IsVisible);
            Assert.Equal(2, reports.Count);
        }
        finally {
            // Cleared so that no later test posts to a listener that has stopped.
            Environment.SetEnvironmentVariable("DATCONVERTER_REPORT_ENDPOINT", null);
            listener.Stop();
            main.Close();
        }
    }
}
