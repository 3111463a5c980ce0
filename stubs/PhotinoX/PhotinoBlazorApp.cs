// Stand-in for PhotinoX's Blazor host (Photino.Blazor). No native web view can open on these
// machines, so the app is served to a browser on a loopback address, and the web view's two-way
// messages travel over a WebSocket. The Blazor work itself is done by the served
// Microsoft.AspNetCore.Components.WebView package. Written from the calls the tool makes.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Binder.SourceGeneration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Photino.NET;
using PhotinoX.App;

namespace Photino.Blazor;

public static class PhotinoBlazorAppExtensions
{
    /// <summary>With <paramref name="useDefaults"/>, settings come from an optional appsettings.json
    /// beside the program and from the command line, and the "PhotinoX" section is bound to
    /// <see cref="PhotinoAppSettings"/>.</summary>
    public static PhotinoBlazorAppBuilder CreateBuilder(string[] args, bool useDefaults)
    {
        var builder = new PhotinoBlazorAppBuilder();
        if (useDefaults)
        {
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
                .AddCommandLine(args)
                .Build();
            builder.Services.AddSingleton<IConfiguration>(configuration);
            GeneratedConfigBinder.Configure<PhotinoAppSettings>(builder.Services, configuration.GetSection("PhotinoX"));
        }

        return builder;
    }
}

public class RootComponentList
{
    internal List<(Type Type, string Selector, IDictionary<string, object?>? Parameters)> Components { get; } = [];

    public void Add<TComponent>(string selector, IDictionary<string, object?>? parameters) where TComponent : IComponent =>
        Components.Add((typeof(TComponent), selector, parameters));
}

public class PhotinoBlazorAppBuilder
{
    /// <summary>Where the app is served unless MainWindow.Window.StartUrl says otherwise.</summary>
    public const string DefaultStartUrl = "http://127.0.0.1:5000/";

    private readonly List<Action<PhotinoWindow>> _configureMainWindow = [];
    private Func<IServiceProvider, IFileProvider>? _fileProvider;

    public IServiceCollection Services { get; } = new ServiceCollection();

    public RootComponentList RootComponents { get; } = new();

    public PhotinoBlazorAppBuilder UseFileProvider(Func<IServiceProvider, IFileProvider> fileProvider)
    {
        _fileProvider = fileProvider;
        return this;
    }

    public PhotinoBlazorAppBuilder ConfigureMainWindow(Action<PhotinoWindow> configure)
    {
        _configureMainWindow.Add(configure);
        return this;
    }

    /// <summary>The main window takes the built-in defaults, then the MainWindow settings, then the
    /// ConfigureMainWindow callbacks, each able to replace what came before.</summary>
    public PhotinoBlazorApp Build()
    {
        Services.AddOptions();
        Services.AddBlazorWebView();
        var services = Services.BuildServiceProvider();
        var settings = services.GetRequiredService<IOptions<PhotinoAppSettings>>().Value.MainWindow?.Window;

        var window = new PhotinoWindow().SetTitle("Photino").SetSize(800, 600);
        if (settings?.Title is { } title) window.SetTitle(title);
        window.SetSize(settings?.Width ?? window.Width, settings?.Height ?? window.Height);
        if (settings?.IconFile is { } icon) window.SetIconFile(icon);
        foreach (var configure in _configureMainWindow) configure(window);

        var manager = new PhotinoWebViewManager(window, services, new Uri(settings?.StartUrl ?? DefaultStartUrl), _fileProvider!(services));
        foreach (var (type, selector, parameters) in RootComponents.Components)
        {
            var view = ParameterView.FromDictionary(parameters ?? new Dictionary<string, object?>());
            manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(type, selector, view)).GetAwaiter().GetResult();
        }

        return new PhotinoBlazorApp(services, window, manager);
    }
}

public sealed class PhotinoBlazorApp : IDisposable
{
    private readonly ServiceProvider _services;
    private readonly PhotinoWebViewManager _manager;

    internal PhotinoBlazorApp(ServiceProvider services, PhotinoWindow mainWindow, PhotinoWebViewManager manager)
    {
        _services = services;
        MainWindow = mainWindow;
        _manager = manager;
    }

    public IServiceProvider Services => _services;

    public PhotinoWindow MainWindow { get; }

    /// <summary>Serves the app until the program is stopped with Ctrl+C.</summary>
    public void Run()
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        _manager.RunAsync(stop.Token).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _manager.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _services.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
