// Stand-in for PhotinoX's native window (Photino.NET), which cannot open on these machines: a
// browser shows the page instead (see PhotinoBlazorApp.Run), and the dialogs are questions asked on
// the console. Written from the calls the tool makes.
namespace Photino.NET;

public class PhotinoWindow
{
    public string? Title { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public string? IconFile { get; private set; }

    public PhotinoWindow SetTitle(string? title)
    {
        Title = title;
        return this;
    }

    public PhotinoWindow SetSize(int width, int height)
    {
        Width = width;
        Height = height;
        return this;
    }

    public PhotinoWindow SetIconFile(string? iconFile)
    {
        IconFile = iconFile;
        return this;
    }

    public void ShowMessage(string title, string text) => Console.Error.WriteLine($"{title}: {text}");

    /// <summary>Asks for the path to save to. An empty answer takes the suggested file name in the
    /// working folder; the end of input cancels (null).</summary>
    public Task<string?> ShowSaveFileAsync(string title, string? defaultPath, (string Name, string[] Extensions)[]? filters, string? fileName)
    {
        var suggested = Path.Combine(defaultPath ?? Environment.CurrentDirectory, fileName ?? "");
        var types = filters is null ? "" : $" ({string.Join(", ", filters.Select(f => $"{f.Name}: *.{string.Join(", *.", f.Extensions)}"))})";
        return Ask($"{title}{types}. Path to save to, or Enter for {suggested}: ", answer => answer.Length == 0 ? suggested : answer);
    }

    /// <summary>Asks for a folder. An empty answer or the end of input picks none.</summary>
    public async Task<string[]> ShowOpenFolderAsync(string title, string? defaultPath, bool multiSelect) =>
        await Ask($"{title}. Folder: ", answer => answer.Length == 0 ? [] : new[] { answer }) ?? [];

    /// <summary>Reads the answer off the Blazor dispatcher, so the page stays live while it waits.</summary>
    private static Task<T?> Ask<T>(string question, Func<string, T> answered) => Task.Run(() =>
    {
        Console.Out.Write(question);
        Console.Out.Flush();
        var answer = Console.In.ReadLine();
        return answer is null ? default : answered(answer.Trim());
    });
}

public static class PhotinoApplication
{
    /// <summary>The stand-in shows the page in a browser, so it needs no WebView2 runtime.</summary>
    public static bool IsWebView2RuntimeAvailable() => true;
}
