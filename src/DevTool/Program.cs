/*
 * Starts a desktop window that hosts a Blazor UI through Photino. Main wraps Run so that any
 * startup exception is appended to the temp error log, shown in a Windows message box and then
 * rethrown. Run checks for WebView2 on Windows and registers the services and the App root
 * component. It then writes the window icon to a temp file, builds the app, gives the Dialogs
 * singleton the built main window, and blocks in app.Run. Unhandled exceptions go to a file
 * handler from the start, and after the build they also go to the window.
 */
using System.Runtime.InteropServices;
using DevTool.Components;
using DevTool.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Photino.Blazor;
using Photino.NET;

namespace DevTool;

internal static class Program
{
    /// <summary>
    /// Shares the GenericEdiDevTool temp folder with the cached window icon, so it stays in the
    /// same place across runs.
    /// </summary>
    internal static readonly string ErrorLogPath = Path.Combine(Path.GetTempPath(), "GenericEdiDevTool", "error.log");

    private const string WebView2Url = "https://developer.microsoft.com/microsoft-edge/webview2/";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    [STAThread]
    private static void Main(string[] args)
    {
        // Registered before anything else, so crashes on other threads are logged even if no
        // window ever exists.
        AppDomain.CurrentDomain.UnhandledException += (_, error) => LogError(error.ExceptionObject?.ToString());

        try
        {
            Run(args);
        }
        catch (Exception ex)
        {
            LogError(ex.ToString());

            if (OperatingSystem.IsWindows())
                MessageBoxW(nint.Zero, $"The tool could not start:\n\n{ex.Message}\n\nDetails: {ErrorLogPath}",
                    "GenericEdi Developer Tool", 0x10);

            // Rethrowing after logging keeps the original failure and its stack visible to the
            // runtime.
            throw;
        }
    }

    private static void LogError(string? message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ErrorLogPath)!);
            // Each entry is a round-trip ("O") timestamp line, then the message, then a blank line
            // that separates it from the next entry.
            File.AppendAllText(ErrorLogPath, $"{DateTime.Now:O}{Environment.NewLine}{message}{Environment.NewLine}{Environment.NewLine}");
            Console.Error.WriteLine(message);
        }
        catch (Exception)
        {
            // Logging must never break startup or shutdown.
        }
    }

    private static void Run(string[] args)
    {
        // Without the WebView2 runtime the Photino window stays blank with no
        // error, so verify it up front and point the user at the installer.
        if (OperatingSystem.IsWindows() && !PhotinoApplication.IsWebView2RuntimeAvailable())
        {
            MessageBoxW(nint.Zero,
                $"The Microsoft Edge WebView2 Runtime is required but was not found.\n\nInstall it from {WebView2Url} and start the tool again.",
                "GenericEdi Developer Tool", 0x10);
            // Returns normally, so Main treats this case as a clean exit and writes no log entry.
            return;
        }

        var builder = PhotinoBlazorAppExtensions.CreateBuilder(args, true);

        // Serve the embedded wwwroot as static files.
        builder.UseFileProvider(_ => new ManifestEmbeddedFileProvider(typeof(Program).Assembly, "wwwroot"));

        builder.Services.AddSingleton<AppState>();
        builder.Services.AddSingleton<Dialogs>();
        // Resolves to the same Dialogs instance, so the Window assigned after Build also applies
        // to consumers of IDialogs.
        builder.Services.AddSingleton<IDialogs>(sp => sp.GetRequiredService<Dialogs>());
        builder.Services.AddSingleton<IExternalLinks, ExternalLinks>();
        builder.RootComponents.Add<App>("app", null);

        // Hand Photino the window icon via a temp file.
        string? iconPath = WriteWindowIcon();

        builder.ConfigureMainWindow(window =>
        {
            window
                .SetTitle("GenericEdi Developer Tool")
                .SetSize(1280, 800);

            if (iconPath is not null)
                window.SetIconFile(iconPath);
        });

        // Disposed once Run returns, which happens when the window has closed.
        using var app = builder.Build();

        // The dialog service must use the built main window, not a pre-created one.
        app.Services.GetRequiredService<Dialogs>().Window = app.MainWindow;
        // Surface otherwise-silent unhandled exceptions in the main window.
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
            app.MainWindow.ShowMessage("Unexpected error", error.ExceptionObject?.ToString() ?? "Unknown error.");

        // Blocks the STA thread until the main window closes.
        app.Run();
    }

    private static string? WriteWindowIcon()
    {
        try
        {
            // A fixed path is reused across runs; an existing file is returned as is and never
            // rewritten from the embedded resource.
            string path = Path.Combine(Path.GetTempPath(), "GenericEdiDevTool", "yd.ico");

            if (File.Exists(path))
                return path;

            using Stream? icon = typeof(Program).Assembly.GetManifestResourceStream("DevTool.yd.ico");

            if (icon is null)
                return null;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            using var output = File.Create(path);
            icon.CopyTo(output);

            return path;
        }
        catch (Exception)
        {
            // Any failure leaves the window with its default icon instead of stopping startup.
            return null;
        }
    }
}
