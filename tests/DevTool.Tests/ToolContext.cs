using Bunit;
using DevTool.Components;
using DevTool.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Photino.NET;

namespace DevTool.Tests;

/// <summary>
/// The tool as Program joins it: its services over the stand-in's window, the App shell, and the
/// page's two script functions. Links open through a recording xdg-open put first on the PATH, and
/// dialog answers are read from Console.In, so the tests that use them run one at a time.
/// </summary>
public abstract class ToolContext : BunitContext
{
    private static readonly string LinkFolder = Directory.CreateTempSubdirectory("devtool-links").FullName;
    private static readonly string OpenedLinks = Path.Combine(LinkFolder, "opened.txt");

    static ToolContext()
    {
        var opener = Path.Combine(LinkFolder, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> \"{OpenedLinks}\"\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", LinkFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    protected ToolContext()
    {
        Services.AddSingleton<AppState>();
        Services.AddSingleton(new Dialogs { Window = new PhotinoWindow() });
        Services.AddSingleton<IDialogs>(sp => sp.GetRequiredService<Dialogs>());
        Services.AddSingleton<IExternalLinks, ExternalLinks>();
        JSInterop.Setup<bool>("devtool.copy", _ => true).SetResult(true);
        JSInterop.SetupVoid("devtool.scrollTo", "column-mapping").SetVoidResult();
    }

    protected AppState State => Services.GetRequiredService<AppState>();

    /// <summary>The app with the named tab open.</summary>
    protected IRenderedComponent<App> Open(string tab)
    {
        var app = Render<App>();
        Click(app, "nav button", tab);
        return app;
    }

    protected static void Click(IRenderedComponent<App> app, string selector, string text) =>
        app.FindAll(selector).First(e => e.TextContent.Trim() == text).Click();

    protected static void Upload(IRenderedComponent<App> app, int picker, string content, string name) =>
        app.FindComponents<InputFile>()[picker].UploadFiles(InputFileContent.CreateFromText(content, name));

    /// <summary>The answers the dialogs will read, one a line.</summary>
    protected static void Answer(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

    protected static void AssertOpened(string url) => Assert.True(SpinWait.SpinUntil(
        () => File.Exists(OpenedLinks) && File.ReadAllLines(OpenedLinks).Contains(url), TimeSpan.FromSeconds(10)), url + " was not opened.");
}
