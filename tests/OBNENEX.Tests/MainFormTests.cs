/*
 * These tests run MainForm in the test process and drive it through controls found by type. The
 * constructor points OBNENEX_USER_DATA_FOLDER at a fresh temporary folder, and every variable
 * change goes through SetVariable. SetVariable keeps each variable's earlier value so that Dispose
 * can restore it and then delete the folder. Most tests show the form and pump messages by hand
 * until the connection-problem screen appears, and only then act. The smoke test runs the assembly
 * entry point and reads the result file named by OBNENEX_SMOKE_TEST_RESULT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace OBNENEX.Tests;

public sealed class MainFormTests : IDisposable
{
    private const string AppAddress = "https://www.obnenex.example/";
    /// <summary>
    /// The Guid gives each test its own folder, so no two tests share a profile or a result file.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "obnenex-tests-" + Guid.NewGuid());
    /// <summary>
    /// Environment variables are process-wide, so without this saved copy they would leak into
    /// later tests. A null entry means the variable was unset before the test.
    /// </summary>
    private readonly Dictionary<string, string?> savedVariables = new();

    public MainFormTests()
    {
        SetVariable("OBNENEX_USER_DATA_FOLDER", Path.Combine(folder, "profile"));
    }

    public void Dispose()
    {
        foreach (KeyValuePair<string, string?> variable in savedVariables)
        {
            // Setting null deletes the variable, which restores the unset state.
            Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        }

        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SmokeTestStartsTheAppNavigationAndCloses()
    {
        string result = Path.Combine(folder, "result.txt");
        SetVariable("OBNENEX_SMOKE_TEST_RESULT", result);

        // Program.Main: returns when the window has closed by itself.
        typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);

        // The whole file must match this text exactly, with no trailing newline.
        Assert.Equal("OK|NAVIGATION_STARTED|" + AppAddress, File.ReadAllText(result));
        // The profile folder shows that the app used the data folder taken from the environment.
        Assert.True(Directory.Exists(Path.Combine(folder, "profile")));
    }

    [Fact]
    public void ConnectionProblemRetriesTheApp()
    {
        using MainForm form = ShowUntilConnectionProblem();
        // Subscribing after the problem screen appears records only navigations caused by the
        // click, so the single entry is the retry.
        List<string> started = RecordNavigations(form);

        Find<Button>(form).PerformClick();

        // The label is read straight after the click, so the status must change within the click
        // handler.
        Assert.Equal("Abrindo o OBNENEX…", Find<Label>(form).Text);
        Assert.Equal(new[] { AppAddress }, started);
    }

    [Fact]
    public void RetryAfterAFailedStartStartsTheBrowser()
    {
        // A file where the profile folder must go: the browser fails to start.
        string blocker = Path.Combine(folder, "blocker");
        Directory.CreateDirectory(folder);
        File.WriteAllText(blocker, "");
        SetVariable("OBNENEX_USER_DATA_FOLDER", Path.Combine(blocker, "profile"));
        using MainForm form = ShowUntilConnectionProblem();
        // The file is deleted before the click, so the retry can create the profile folder, which
        // shows that it starts the browser anew.
        File.Delete(blocker);

        Find<Button>(form).PerformClick();
        // Pumps messages until the button shows again, so the asynchronous start and navigation
        // can run before the asserts.
        PumpUntil(() => Find<Button>(form).Visible);

        Assert.NotNull(Find<WebView2>(form).CoreWebView2);
        Assert.Equal(new Uri(AppAddress), Find<WebView2>(form).Source);
    }

    [Fact]
    public void MissingRuntimeOffersTheDownloadAndReportsIt()
    {
        string result = Path.Combine(folder, "result.txt");
        SetVariable("OBNENEX_SMOKE_TEST_RESULT", result);
        // This folder never exists, so creating the environment throws
        // WebView2RuntimeNotFoundException.
        SetVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(folder, "no-webview2"));
        using var form = new MainForm();
        // The controls are captured before Show because the form disposes itself in this case, and
        // the asserts read them afterwards.
        Label title = Find<Label>(form);
        Button button = Find<Button>(form);

        form.Show();
        PumpUntil(() => form.IsDisposed);

        Assert.Equal("Componente do Windows ausente", title.Text);
        Assert.Equal("Baixar WebView2", button.Text);
        Assert.Equal("ERROR|WEBVIEW2_RUNTIME_NOT_FOUND", File.ReadAllText(result));
    }

    [Fact]
    public void LinkPolicyKeepsObnenexHttpsInTheApp()
    {
        using MainForm form = ShowUntilConnectionProblem();
        CoreWebView2 core = Find<WebView2>(form).CoreWebView2;
        var cancels = new List<bool>();
        // The form subscribed first, so this handler sees Cancel as the form's handler left it.
        core.NavigationStarting += (_, eventArgs) => cancels.Add(eventArgs.Cancel);
        string[] addresses =
        {
            "https://www.obnenex.example/agenda", "HTTPS://OBNENEX.Example/", "http://www.obnenex.example/",
            "https://outro.example/", "mailto:contato@obnenex.example", "tel:+5511999990000", "obnenex/agenda",
            "ftp://www.obnenex.example/arquivo"
        };

        foreach (string address in addresses)
        {
            // With the Navigate shown, NavigationStarting is raised before its first await, so
            // cancels fills without pumping messages.
            core.Navigate(address);
        }

        // In order, the two https addresses on the app's domain (matched in any letter case) and
        // the ftp one are expected to be let through. The http address, the other host, mailto,
        // tel and the relative address are expected to be cancelled.
        Assert.Equal(new[] { false, false, true, true, true, true, true, false }, cancels);
    }

    [Fact]
    public void F5AndCtrlRReloadTheCurrentAddress()
    {
        using MainForm form = ShowUntilConnectionProblem();
        List<string> started = RecordNavigations(form);

        // The window's own key event: without a window manager, Xvfb gives no window the keyboard focus.
        MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        onKeyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.F5) });
        // Each of the two key presses must start exactly one navigation to the current address.
        onKeyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.Control | Keys.R) });

        Assert.Equal(new[] { AppAddress, AppAddress }, started);
    }

    private void SetVariable(string name, string? value)
    {
        // Only the first call saves the value, so a variable set twice in one test still gets back
        // its value from before the test.
        if (!savedVariables.ContainsKey(name))
        {
            savedVariables[name] = Environment.GetEnvironmentVariable(name);
        }

        Environment.SetEnvironmentVariable(name, value);
    }

    private static MainForm ShowUntilConnectionProblem()
    {
        var form = new MainForm();
        form.Show();
        // Both conditions are needed, so the wait ends only on the problem screen with its button
        // ready to click.
        PumpUntil(() => Find<Label>(form).Text == "Sem conexão com o OBNENEX" && Find<Button>(form).Visible);
        return form;
    }

    private static List<string> RecordNavigations(MainForm form)
    {
        var started = new List<string>();
        Find<WebView2>(form).CoreWebView2.NavigationStarting += (_, eventArgs) => started.Add(eventArgs.Uri);
        return started;
    }

    // The first control of that type, depth first: for Label, the status title.
    private static T Find<T>(Control parent) where T : Control => Descendants(parent).OfType<T>().First();

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(Descendants(control)));

    /// <summary>
    /// No Application.Run is active, so messages are pumped here, and the test fails after 30
    /// seconds.
    /// </summary>
    private static void PumpUntil(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the window.");
            // DoEvents handles queued messages, including async continuations posted back to this
            // thread.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
