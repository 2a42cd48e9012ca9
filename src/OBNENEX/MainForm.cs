/*
 * Hosts a web app inside an embedded WebView2 browser and covers it with a status panel until a
 * navigation succeeds. The Shown event starts InitializeAsync, which prepares a per-user profile
 * folder, creates the browser core, applies its settings, wires the navigation handlers and then
 * calls LoadAppAsync to open AppUri. The navigation handlers keep HTTPS pages on the two accepted
 * hosts inside the view and send http, https, mailto and tel links to the system shell. Failures
 * switch the status panel to a retry state. When a smoke-test file path is set in the environment,
 * the form runs hidden, writes a result string to that file and then closes itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace OBNENEX;

public sealed class MainForm : Form
{
    /// <summary>
    /// Its host has to pass IsTrustedObnenexHost, or HandleNavigationStarting would cancel the
    /// app's own start page and open it externally.
    /// </summary>
    private static readonly Uri AppUri = new Uri("https://www.obnenex.example/");
    private readonly WebView2 webView;
    private readonly Panel statusPanel;
    private readonly Label statusTitle;
    private readonly Label statusText;
    private readonly Button retryButton;
    /// <summary>
    /// This is set only when the WebView2 runtime is missing, and it is never reset. While it is
    /// set, the retry button opens the runtime download page and does not reload.
    /// </summary>
    private bool opensRuntimeDownload;
    /// <summary>
    /// This holds the output path for the smoke test. Null or whitespace means the form runs in
    /// normal mode.
    /// </summary>
    private readonly string? smokeTestResult;

    public MainForm()
    {
        webView = new WebView2
        {
            Dock = DockStyle.Fill
        };

        statusPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(15, 10, 26),
            Visible = true
        };

        statusTitle = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 52,
            Text = "Abrindo o OBNENEX…",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 18, FontStyle.Bold)
        };

        statusText = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 70,
            Text = "Conectando com segurança ao seu sistema.",
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = Color.FromArgb(209, 213, 219),
            Font = new Font("Segoe UI", 10)
        };

        retryButton = new Button
        {
            Text = "Tentar novamente",
            Width = 180,
            Height = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(147, 51, 234),
            ForeColor = Color.White,
            Visible = false,
            Cursor = Cursors.Hand
        };

        smokeTestResult = Environment.GetEnvironmentVariable("OBNENEX_SMOKE_TEST_RESULT");

        Text = "OBNENEX";
        StartPosition = FormStartPosition.CenterScreen;
        Width = 1280;
        Height = 820;
        MinimumSize = new Size(390, 640);
        BackColor = Color.FromArgb(15, 10, 26);
        KeyPreview = true;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // In smoke mode the window is invisible. The timer gives up after 45000 ms and reports
        // TIMEOUT if no navigation result has closed the form first. The timer stops itself inside
        // Tick, so it fires only once.
        if (!string.IsNullOrWhiteSpace(smokeTestResult))
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Opacity = 0;

            var smokeTimer = new System.Windows.Forms.Timer { Interval = 45000 };
            smokeTimer.Tick += (_, _) =>
            {
                smokeTimer.Stop();
                CompleteSmokeTest("TIMEOUT");
            };
            smokeTimer.Start();
        }

        // The two percentage rows (40% and 60%) take up the spare height around three fixed rows.
        // Those fixed rows are sized to the 52 px title, the 70 px text and the button, so the
        // block sits a little above centre.
        var rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(32)
        };
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));

        retryButton.Anchor = AnchorStyles.None;
        retryButton.FlatAppearance.BorderSize = 0;

        // The empty panel takes up the 40% top row. The fifth row is left empty on purpose.
        rootLayout.Controls.Add(new Panel(), 0, 0);
        rootLayout.Controls.Add(statusTitle, 0, 1);
        rootLayout.Controls.Add(statusText, 0, 2);
        rootLayout.Controls.Add(retryButton, 0, 3);
        statusPanel.Controls.Add(rootLayout);

        // The order matters: the status panel is added last and brought to the front, so it covers
        // the browser until HandleNavigationCompleted hides it.
        Controls.Add(webView);
        Controls.Add(statusPanel);
        statusPanel.BringToFront();

        retryButton.Click += async (_, _) =>
        {
            if (opensRuntimeDownload)
            {
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
                return;
            }

            await LoadAppAsync();
        };

        // Initialization waits for Shown so the window and its loading message are already visible
        // while WebView2 starts.
        Shown += async (_, _) => await InitializeAsync();

        KeyDown += (_, eventArgs) =>
        {
            // Keep F5/Ctrl+R inside the app. Normal browser shortcuts are
            // deliberately restrained so the product feels intentional.
            if (eventArgs.KeyCode == Keys.F5 || (eventArgs.Control && eventArgs.KeyCode == Keys.R))
            {
                webView.Reload();
                eventArgs.SuppressKeyPress = true;
            }
        };
    }

    /// <summary>
    /// Any failure here lands in the catch blocks, which set the status UI and report to the smoke
    /// test. This method is never allowed to throw into the async Shown handler.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // WebView2 needs a profile directory where the current Windows user
            // can write cache and Local Storage. It must not live in Program Files.
            string? userDataFolder = Environment.GetEnvironmentVariable("OBNENEX_USER_DATA_FOLDER");
            // By default the folder is LocalApplicationData\OBNENEX\WebView2. CreateDirectory does
            // nothing if the folder already exists.
            if (string.IsNullOrWhiteSpace(userDataFolder))
            {
                userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OBNENEX",
                    "WebView2");
            }
            System.IO.Directory.CreateDirectory(userDataFolder);

            // Passing a null browser folder means the installed Evergreen runtime is used. If that
            // runtime is absent, the call throws WebView2RuntimeNotFoundException, which is
            // handled below.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder);
            await webView.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = webView.CoreWebView2;

            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            // The existing user agent is kept and the app tag is appended to it.
            core.Settings.UserAgent = core.Settings.UserAgent + " OBNENEX-Windows/2.0";

            core.NavigationStarting += HandleNavigationStarting;
            core.NavigationCompleted += HandleNavigationCompleted;
            core.NewWindowRequested += HandleNewWindowRequested;
            // If a browser process crashes, the retry state is shown. The retry button then calls
            // LoadAppAsync and navigates again.
            core.ProcessFailed += (_, _) => ShowConnectionProblem();
            core.DocumentTitleChanged += (_, _) => Text = string.IsNullOrWhiteSpace(core.DocumentTitle)
                ? "OBNENEX"
                : core.DocumentTitle + " — OBNENEX";

            await LoadAppAsync();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            opensRuntimeDownload = true;
            statusTitle.Text = "Componente do Windows ausente";
            statusText.Text = "Instale o Microsoft Edge WebView2 Runtime e abra o OBNENEX novamente.";
            retryButton.Text = "Baixar WebView2";
            retryButton.Visible = true;
            CompleteSmokeTest("ERROR|WEBVIEW2_RUNTIME_NOT_FOUND");
        }
        catch (Exception exception)
        {
            ShowConnectionProblem();
            // Only the exception's type name is reported, for example "ERROR|COMException".
            CompleteSmokeTest("ERROR|" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Resets the panel to the loading state. If the core was never created, for example after an
    /// earlier failed start, it runs InitializeAsync again. Otherwise it starts navigation and
    /// returns at once, and the outcome arrives later through HandleNavigationCompleted.
    /// </summary>
    private Task LoadAppAsync()
    {
        statusTitle.Text = "Abrindo o OBNENEX…";
        statusText.Text = "Conectando com segurança ao seu sistema.";
        retryButton.Visible = false;
        statusPanel.Visible = true;
        statusPanel.BringToFront();
        if (webView.CoreWebView2 == null)
        {
            return InitializeAsync();
        }

        webView.CoreWebView2.Navigate(AppUri.AbsoluteUri);
        return Task.CompletedTask;
    }

    private void HandleNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs eventArgs)
    {
        if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out Uri? requestedUri))
        {
            eventArgs.Cancel = true;
            return;
        }

        if (IsTrustedObnenexHost(requestedUri))
        {
            CompleteSmokeTest("OK|NAVIGATION_STARTED|" + requestedUri.AbsoluteUri);
            return;
        }

        if (requestedUri.Scheme is "http" or "https" or "mailto" or "tel")
        {
            eventArgs.Cancel = true;
            OpenExternal(requestedUri.AbsoluteUri);
        }
    }

    /// <summary>
    /// A failed navigation brings the covering panel back with the retry button.
    /// </summary>
    private void HandleNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
    {
        if (eventArgs.IsSuccess)
        {
            statusPanel.Visible = false;
            webView.Focus();
            CompleteSmokeTest("OK|" + webView.Source);
            return;
        }

        ShowConnectionProblem();
    }

    /// <summary>
    /// Setting Handled stops WebView2 from opening its own popup window. Links on accepted hosts
    /// open in the current view, and the listed schemes go to the shell. If TryCreate fails,
    /// requestedUri is null, so nothing happens.
    /// </summary>
    private void HandleNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        if (Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out Uri? requestedUri) &&
            IsTrustedObnenexHost(requestedUri))
        {
            webView.CoreWebView2.Navigate(requestedUri.AbsoluteUri);
            return;
        }

        if (requestedUri != null && requestedUri.Scheme is "http" or "https" or "mailto" or "tel")
        {
            OpenExternal(eventArgs.Uri);
        }
    }

    private void ShowConnectionProblem()
    {
        statusTitle.Text = "Sem conexão com o OBNENEX";
        statusText.Text = "Confira sua internet. Seus dados que já foram salvos permanecem seguros no Supabase.";
        retryButton.Text = "Tentar novamente";
        retryButton.Visible = true;
        statusPanel.Visible = true;
        statusPanel.BringToFront();
    }

    private static bool IsTrustedObnenexHost(Uri uri)
    {
        return uri.Scheme == Uri.UriSchemeHttps &&
            (uri.Host.Equals("www.obnenex.example", StringComparison.OrdinalIgnoreCase) ||
             uri.Host.Equals("obnenex.example", StringComparison.OrdinalIgnoreCase));
    }

    private static void OpenExternal(string address)
    {
        try
        {
            // UseShellExecute makes Windows open the address with its registered handler, such as
            // the default browser or mail client.
            Process.Start(new ProcessStartInfo(address)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // External link failures must not block the app itself.
        }
    }

    /// <summary>
    /// Does nothing outside smoke mode. Each call overwrites the file and then closes the form.
    /// </summary>
    private void CompleteSmokeTest(string result)
    {
        if (string.IsNullOrWhiteSpace(smokeTestResult))
        {
            return;
        }

        try
        {
            System.IO.File.WriteAllText(smokeTestResult, result);
        }
        catch
        {
            // The test harness also has a timeout, so a reporting failure should
            // not crash the application it is trying to verify.
        }

        // BeginInvoke queues Close to run after the current event handler returns, so it never
        // runs in the middle of a WebView2 callback.
        BeginInvoke(new Action(Close));
    }
}
