/*
 * Receives JSON browser reports over a WebSocket and answers the tracker's document and
 * private-mode questions from them. DocumentExtension turns each message into a BrowserMessage and
 * stores it in one of two static caches, keyed by process id when the message has one and by
 * lower-cased process name otherwise. SocketDocumentRetreiver and SocketStatusProvider read
 * through DocumentSocketServer's static lookups, which try the id cache first, then the name cache
 * after mapping browser executables to a family name. The caches are static, so all instances
 * share them, and they exist only once a DocumentSocketServer has been constructed.
 */
using System;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Timers;

namespace Plugins.Socket;

/// <summary>
/// One browser report; the nullable fields distinguish values that were not sent from false or
/// zero.
/// </summary>
public class BrowserMessage
{
    public string ProcessName { get; set; }
    public int? ProcessId { get; set; }
    public string Title { get; set; }
    public bool? IsPrivate { get; set; }
    public string Url { get; set; }
    public string DocumentType { get; set; }
    public string Document { get; set; }
    public string DocumentName { get; set; }
    public string DocumentGroup { get; set; }
}

public partial class DocumentSocketServer
{

    private static LruCache<int?, BrowserMessage> _documentCacheById;
    public static LruCache<int?, BrowserMessage> DocumentCacheById
    {
        get { return _documentCacheById; }
        private set { _documentCacheById = value; }
    }
    
    private static LruCache<string, BrowserMessage> _documentCacheByProcessName;
    public static LruCache<string, BrowserMessage> DocumentCacheByProcessName
    {
        get { return _documentCacheByProcessName; }
        private set { _documentCacheByProcessName = value; }
    }

    private int _port;
    private WebSocketServer _server;

    public DocumentSocketServer()
    {
        _port = 60308;
        int? maxItemsInCache = null;
        TimeSpan? keepAlivePeriod = TimeSpan.FromMinutes(value: 1.0);

        // Neither cache has an item limit, and both get a one-minute item lifetime.
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(maxItems: maxItemsInCache, maxItemLifetime: keepAlivePeriod, removalNotification: null,
            cleanUpActionCallback: null, cleanUpInterval: null, checkAccessTimeOnExpire: true);

        DocumentCacheById = new LruCache<int?, BrowserMessage>(maxItems: maxItemsInCache, maxItemLifetime: keepAlivePeriod, removalNotification: null,
            cleanUpActionCallback: null, cleanUpInterval: null, checkAccessTimeOnExpire: true);

        // Interval is in milliseconds, so Init runs again about every 60 ms on a timer thread,
        // besides the direct call below.
        var timer = new System.Timers.Timer
        {
            AutoReset = true,
            Interval = 60
        };
        timer.Elapsed += Timer_Elapsed;
        timer.Start();

        Init();
    }

    public static DocumentInfo GetDocument(string processName, int? processId)
    {
        var browserMessage = GetBrowserMessage(processName: processName, processId: processId);
        return browserMessage == null ? null : GetDocument(browserMessage: browserMessage);
    }

    /// <summary>
    /// A message with no DocumentType is rewritten by GetUrl into a Url document and passed back
    /// here. The second pass has a type set, so the recursion stops. This also changes the cached
    /// message in place.
    /// </summary>
    private static DocumentInfo GetDocument(BrowserMessage browserMessage)
    {
        if (browserMessage.DocumentType == null) return GetUrl(browserMessage: browserMessage);

        string docType = browserMessage.DocumentType;

        // Explicit names and groups from the message win; otherwise they are derived from
        // Document. A Url that cannot be parsed gives a null name, and then no document.
        string docName = browserMessage.DocumentName ?? GetDocumentName(document: browserMessage.Document, documentType: docType);
        if (docName == null) return null;

        // The group is derived from the name, not the raw Document. For a File whose name is a
        // path ending in report.txt, the group is report.txt.
        string docGroup = browserMessage.DocumentGroup ?? GetDocumentGroup(document: docName, documentType: docType);

        return new DocumentInfo
        {
            DocumentGroupName = docGroup,
            DocumentName = docName,
            DocumentType = docType,
            Title = browserMessage.Title
        };
    }

    private static DocumentInfo GetUrl(BrowserMessage browserMessage)
    {
        browserMessage.Document = browserMessage.Url;
        browserMessage.DocumentType = "Url";
        return GetDocument(browserMessage: browserMessage);
    }

    private static string GetDocumentName(string document, string documentType)
    {
        if (documentType == "Url")
        {
            var uri = UriParserHelper.TryParse(address: document);
            if (uri == null) return null;
            return uri.ToString();
        }

        return document;
    }

    private static string GetDocumentGroup(string document, string documentType)
    {
        // For a Url, the name is the parsed URI's string form and the group is only its host.
        if (documentType == "Url")
        {
            var uri = UriParserHelper.TryParse(address: document);
            if (uri == null) return null;

            return uri.Host;
        }

        if (documentType == "File")
        {
            return Path.GetFileName(path: document);
        }

        return document;
    }

    public static bool? IsPrivate(string processName, int? processId)
    {
        var browserMessage = GetBrowserMessage(processName: processName, processId: processId);
        return browserMessage != null ? browserMessage.IsPrivate : null;
    }

    /// <summary>
    /// A cached id entry wins. A name lookup happens only when the id is missing or not cached.
    /// </summary>
    private static BrowserMessage GetBrowserMessage(string processName, int? processId)
    {
        var browserMessage = processId.HasValue ? DocumentCacheById.GetValueOrDefault(key: processId.Value) : null;
        if (browserMessage != null || processName == null) return browserMessage;

        string lowerCasedProcessName = processName.ToLower();

#pragma warning disable CA1854
        // Executable names are mapped to their browser family. For example, "Chrome" becomes
        // "chrome", then "Chromium", then "chromium". So it matches only a message sent without a
        // ProcessId and with ProcessName "Chromium" in any case, because OnMessage stores that
        // name lower-cased.
        var name = _mapProcessNames.ContainsKey(key: lowerCasedProcessName)
            ? _mapProcessNames[key: lowerCasedProcessName].ToLower()
            : lowerCasedProcessName;
#pragma warning restore CA1854

        return DocumentCacheByProcessName.GetValueOrDefault(key: name);
    }

    private void Timer_Elapsed(object obj, ElapsedEventArgs e)
    {
        Init();
    }

    /// <summary>
    /// Keys must be lower case, because lookups use the lower-cased process name.
    /// </summary>
    public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
    {
        { "chrome", "Chromium" },
        { "msedge", "Chromium" },
        { "opera", "Chromium" },
        { "vivaldi", "Chromium" },
        { "brave", "Chromium" },
        { "browser", "Chromium" },
        { "yandex", "Chromium" },
        { "whale", "Chromium" },
        { "supermium", "Chromium" },
        { "epic", "Chromium" },
        { "browser_broker", "Chromium" },
        { "firefox", "Firefox" },
        { "waterfox", "Firefox" },
        { "firedragon", "Firefox" },
        { "palemoon", "Firefox" }
    };
}

public class DocumentExtension : WebSocketBehavior
{
    public DocumentExtension()
    {
        // Sec-WebSocket-Extensions requested by clients are ignored.
        IgnoreExtensions = true;
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        var browserMessage = JsonConvert.DeserializeObject<BrowserMessage>(value: e.Data);

        // A message goes into exactly one cache. With a ProcessId it is never reachable by name.
        if (browserMessage.ProcessId != null)
        {
            DocumentSocketServer.DocumentCacheById[key: browserMessage.ProcessId.Value] = browserMessage;
        }
        else
        {
            DocumentSocketServer.DocumentCacheByProcessName[key: browserMessage.ProcessName.ToLower()] = browserMessage;
        }
    }

    protected override void OnOpen()
    {
    }

    protected override void OnClose(CloseEventArgs e)
    {
    }

    protected override void OnError(WebSocketSharp.ErrorEventArgs e)
    {
    }
}

/// <summary>
/// Creating this retriever builds the socket server, starting its timer and the Init calls.
/// </summary>
public class SocketDocumentRetreiver : IDocumentRetreiver
{
    private DocumentSocketServer socketServer;

    public SocketDocumentRetreiver()
    {
        socketServer = new DocumentSocketServer();
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        return DocumentSocketServer.GetDocument(processName: application.ProcessName, processId: application.ProcessId);
    }
}

public class SocketPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // The retriever is constructed right here, at registration, so the server starts during
        // service configuration. The status provider is built by the container.
        services.AddSingleton<IDocumentRetreiver>(implementationInstance: new SocketDocumentRetreiver());
        services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
    }
}

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.AboveNormal)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
        var isPrivate = DocumentSocketServer.IsPrivate(processName: process.ProcessName,
            processId: process.ProcessId);

        if (isPrivate != null)
        {
            // A private browser window counts as Inactive and any other reported window as Active.
            // Null means no cached message or no IsPrivate value, so this provider gives no
            // status.
            return isPrivate != true ? ApplicationStatus.Active : ApplicationStatus.Inactive;
        }

        return null;
    }
}
