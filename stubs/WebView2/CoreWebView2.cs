// Stand-in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime), which cannot run here: it
// has only the members DrataBex Desk calls. A navigation fetches the page over HTTP (or reads a
// file address) and reports the real outcome; there is no renderer and no script engine, so a
// script answers JSON null; printing copies the loaded document into a print folder.
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    CannotConnect,
    HostNameNotResolved,
    Timeout,
    OperationCanceled
}

public enum CoreWebView2PrintStatus
{
    Succeeded,
    PrinterUnavailable,
    OtherError
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
    RenderProcessExited
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    public string UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        // Without a userDataFolder this stub uses a WebView2 folder under the temp folder, while
        // WebView2 places its default beside the host executable.
        var folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2");
        Directory.CreateDirectory(folder);
        return Task.FromResult(new CoreWebView2Environment(folder));
    }
}

public sealed class CoreWebView2Settings
{
    public bool IsStatusBarEnabled { get; set; } = true;
}

public sealed class CoreWebView2PrintSettings;

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus, int httpStatusCode) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
    public int HttpStatusCode { get; } = httpStatusCode;
}

public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
}

public sealed class CoreWebView2CookieManager(CookieContainer cookies)
{
    internal HashSet<Uri> Visited { get; } = [];

    /// <summary>
    /// Only cookies returned for the root address of each host requested directly are expired, so
    /// cookies under a narrower path or from a redirect target's host remain, unlike WebView2,
    /// which deletes every cookie.
    /// </summary>
    public void DeleteAllCookies()
    {
        foreach (var uri in Visited)
        {
            foreach (Cookie cookie in cookies.GetCookies(uri)) cookie.Expired = true;
        }
    }
}

public sealed class CoreWebView2Profile(CoreWebView2CookieManager cookieManager)
{
    public Task ClearBrowsingDataAsync()
    {
        // Only cookies are cleared in this stub; WebView2 also clears cache, history and other
        // stored site data.
        cookieManager.DeleteAllCookies();
        return Task.CompletedTask;
    }
}

public sealed class CoreWebView2
{
    private readonly HttpClient _http;
    private readonly Action _changed;
    private int _navigation;

    internal CoreWebView2(CoreWebView2Environment environment, Action changed)
    {
        Environment = environment;
        _changed = changed;
        var cookies = new CookieContainer();
        CookieManager = new CoreWebView2CookieManager(cookies);
        Profile = new CoreWebView2Profile(CookieManager);
        _http = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true }) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; }
    public CoreWebView2Profile Profile { get; }
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = string.Empty;
    internal byte[] Document { get; private set; } = [];

    /// <summary>A newer navigation cancels an older one still loading, as a browser does.</summary>
    public async void Navigate(string uri)
    {
        var navigation = ++_navigation;
        NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
        (bool ok, CoreWebView2WebErrorStatus error, int status, string finalUri, byte[] body) result;
        try
        {
            // A malformed address throws inside this try and ends as a failed navigation with
            // Unknown, whereas WebView2's Navigate throws ArgumentException to the caller.
            result = await LoadAsync(new Uri(uri));
        }
        catch (Exception exception)
        {
            var error = exception is TaskCanceledException ? CoreWebView2WebErrorStatus.Timeout
                : exception.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure } ? CoreWebView2WebErrorStatus.HostNameNotResolved
                : exception is HttpRequestException or IOException or UnauthorizedAccessException ? CoreWebView2WebErrorStatus.CannotConnect
                : CoreWebView2WebErrorStatus.Unknown;
            result = (false, error, 0, uri, []);
        }

        if (navigation != _navigation)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled, 0));
            return;
        }

        Source = result.finalUri;
        Document = result.body;
        var title = Regex.Match(System.Text.Encoding.UTF8.GetString(result.body), "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : Path.GetFileName(new Uri(result.finalUri).LocalPath);
        _changed();
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(result.ok, result.error, result.status));
    }

    private async Task<(bool, CoreWebView2WebErrorStatus, int, string, byte[])> LoadAsync(Uri uri)
    {
        if (uri.IsFile) return (true, CoreWebView2WebErrorStatus.Unknown, 200, uri.AbsoluteUri, File.ReadAllBytes(uri.LocalPath));
        if (uri.Scheme == "about") return (true, CoreWebView2WebErrorStatus.Unknown, 200, uri.OriginalString, []);
        CookieManager.Visited.Add(new Uri(uri.GetLeftPart(UriPartial.Authority)));
        using var response = await _http.GetAsync(uri);
        var body = await response.Content.ReadAsByteArrayAsync();
        return (response.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown, (int)response.StatusCode, response.RequestMessage!.RequestUri!.AbsoluteUri, body);
    }

    /// <summary>No script engine: every script answers the JSON text "null".</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    /// <summary>
    /// The stand-in printer: the loaded document is copied into the folder named by the
    /// DRATABEX_PRINT_FOLDER environment value (default: a Printed folder under the temp folder).
    /// </summary>
    public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings? printSettings)
    {
        // printSettings is ignored here, while WebView2 applies the orientation, page range and
        // other choices it carries.
        if (Document.Length == 0) return Task.FromResult(CoreWebView2PrintStatus.OtherError);
        var folder = System.Environment.GetEnvironmentVariable("DRATABEX_PRINT_FOLDER") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Path.GetTempPath(), "DrataBex.Desk", "Printed");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}-{Path.GetFileName(new Uri(Source).LocalPath)}"), Document);
        return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
    }
}
