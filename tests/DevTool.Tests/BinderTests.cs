/*
 * Checks how command-line settings under PhotinoX:MainWindow:Window reach the main window. Build
 * passes the arguments to the builder and binds them. It then runs the program's window callback,
 * so the callback's values win over the settings. A value that fails to convert aborts Build with
 * the binder's InvalidOperationException.
 */
using Microsoft.Extensions.FileProviders;
using Photino.Blazor;

namespace DevTool.Tests;

/// <summary>Part 001: the generated binder of the PhotinoX settings, as the start binds them.</summary>
public class BinderTests
{
    /// <summary>
    /// An empty file provider keeps the build off the disk. The callback replaces only the width
    /// and keeps whatever height was bound, which the first test relies on.
    /// </summary>
    private static PhotinoBlazorApp Build(params string[] args) => PhotinoBlazorAppExtensions.CreateBuilder(args, true)
        .UseFileProvider(_ => new NullFileProvider())
        .ConfigureMainWindow(window => window.SetSize(1280, window.Height))
        .Build();

    [Fact]
    public void The_main_window_starts_from_its_settings_before_the_program_changes_it()
    {
        // The width key is written in lowercase. Whatever it binds to, the callback then sets
        // 1280, so only the title and the height come from the settings.
        using var app = Build("--PhotinoX:MainWindow:Window:Title=Tool", "--PhotinoX:MainWindow:Window:Height=700", "--PhotinoX:mainwindow:window:width=10");

        Assert.Equal(("Tool", 1280, 700), (app.MainWindow.Title, app.MainWindow.Width, app.MainWindow.Height));
    }

    [Theory]
    [InlineData("--PhotinoX:MainWindow:Window:Width=wide", "Failed to convert configuration value 'wide' at 'PhotinoX:MainWindow:Window:Width' to type 'System.Int32'.")]
    [InlineData("--PhotinoX:MainWindow:Window:Resizable=maybe", "Failed to convert configuration value 'maybe' at 'PhotinoX:MainWindow:Window:Resizable' to type 'System.Boolean'.")]
    public void A_bad_setting_stops_the_start_with_the_binders_message(string setting, string message)
    {
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => Build(setting)).Message);
    }
}
