/*
 * Each job through AddCmpIntegration and the CMS host stand-in, against the CMP replacement
 * (stubs/CmpApi) started in this process on 127.0.0.1:5081.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using EPiServer;
using EPiServer.Cms.CmpIntegration;
using EPiServer.Cms.CmpIntegration.CmpClient;
using EPiServer.Cms.Shell.UI.Rest.StatusTransition;
using EPiServer.ContentBindings;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.DependencyInjection;
using EPiServer.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EPiServer.Cms.CmpIntegration.Tests;

public sealed class CmpIntegrationTests
{
    /// <summary>
    /// Base address that the replacement is started on and that the integration's token and API
    /// URLs are built from.
    /// </summary>
    private const string Api = "http://127.0.0.1:5081";
    /// <summary>
    /// Shared by every test, so the replacement starts once per run. Its entry point runs on a
    /// background thread so it cannot keep the test process alive. The poll then tries up to 100
    /// GETs, 100 ms apart (about 10 s). Any HTTP response counts as up, since GetAsync throws only
    /// when no connection is made, which Wait wraps in an AggregateException. A false result fails
    /// the assertion in Start.
    /// </summary>
    private static readonly Lazy<bool> Replacement = new(() =>
    {
        new Thread(() => Assembly.Load("CmpApi").EntryPoint!.Invoke(null, [new[] { "--urls", Api }])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        return Enumerable.Range(0, 100).Any(_ => { try { http.GetAsync(Api).Wait(); return true; } catch (AggregateException) { Thread.Sleep(100); return false; } });
    });
    /// <summary>
    /// The tests expect the replacement to hold task records for these GUIDs; see Seeded for how
    /// each one is formed.
    /// </summary>
    private static readonly Guid Product = Seeded("20000000", 1), Specs = Seeded("20000000", 2), Withdrawn = Seeded("20000000", 3), TaskAsset = Seeded("a0000000", 1), LibraryAsset = Seeded("b0000000", 1);
    /// <summary>
    /// Holds the event name of every log entry, which Capture adds in order; assertions only check
    /// membership.
    /// </summary>
    private readonly List<string?> _logged = [];
    /// <summary>
    /// Set by Start, so every test must call Start before Get or Create.
    /// </summary>
    private IServiceProvider _host = null!;

    /// <summary>
    /// Builds a GUID from a prefix and a number padded to twelve digits, e.g. ("20000000", 2) gives
    /// 20000000-0000-0000-0000-000000000002.
    /// </summary>
    private static Guid Seeded(string prefix, int n) => Guid.Parse($"{prefix}-0000-0000-0000-{n:D12}");

    /// <summary>
    /// Resolves from the host built by the latest Start, so after a second Start the services come
    /// from the new host.
    /// </summary>
    private T Get<T>() where T : notnull => _host.GetRequiredService<T>();

    /// <summary>
    /// Builds a fresh collection each call, which gives a new in-memory repository, and
    /// StartCmsHost repoints ServiceLocator.Current. A null secret also clears ClientId, so both
    /// credentials are missing.
    /// </summary>
    private void Start(string? secret = "local-cmp-secret")
    {
        Assert.True(Replacement.Value);
        var services = new ServiceCollection().AddCmsHost(new Uri("http://127.0.0.1:8080/"));
        services.AddLogging(logging => logging.AddProvider(new Capture(_logged)));
        services.AddCmpIntegration(o => (o.TokenUrl, o.ApiUrl, o.ClientId, o.ClientSecret) = (new Uri(Api + "/oauth/token"), new Uri(Api), secret is null ? null : "cms-backend", secret));
        _host = services.StartCmsHost();
    }

    /// <summary>
    /// A default guid is Guid.Empty, so the repository assigns a new one. The save writes the link
    /// and GUID back onto the returned page. A plain Save raises no CheckedInContent.
    /// </summary>
    private PageData Create(string name, Guid guid = default, params PropertyData[] properties)
    {
        var page = new PageData { Name = name, ContentGuid = guid };
        page.Property.AddRange(properties);
        Get<IContentRepository>().Save(page, SaveAction.Save, AccessLevel.Edit);
        return page;
    }

    /// <summary>
    /// Reads task T-100's structured contents and picks the entry for the GUID; First throws if the
    /// replacement has no such entry.
    /// </summary>
    private async Task<JsonElement> StructuredContent(Guid guid) => (await Get<ICmpClient>().SendAsync<JsonElement>("tasks/T-100/structured-contents", HttpMethod.Get, null))
        .EnumerateArray().First(s => s.GetProperty("contentGuid").GetGuid() == guid);

    [Fact]
    public async Task Job1_WithoutCredentialsNothingReachesCmp()
    {
        Start(secret: null);
        Assert.Empty(await Get<ICmpTasksService>().LoadTasksAsync());
        Assert.Contains("FailedToLoadCmpTasks", _logged);
    }

    [Fact]
    public async Task Job2_ClientReadsCmpWithTokenAndSignature_AndAWrongSecretIsRefused()
    {
        Start();
        var task = await Get<ICmpClient>().SendAsync<JsonElement>("tasks/T-200", HttpMethod.Get, null);
        Assert.Equal("Completed", task.GetProperty("status").GetString());
        // Start replaces the host, so the client below uses the wrong secret and the call must
        // fail with 401.
        Start("wrong-secret");
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Get<ICmpClient>().SendAsync<JsonElement>("tasks", HttpMethod.Get, null));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task Job3_TaskOperations()
    {
        Start();
        var tasks = Get<ICmpTasksService>();
        Assert.Equal(["T-100"], (await tasks.LoadTasksAsync("launch")).Select(t => t.Id));
        Assert.Equal(["ct-article", "ct-product"], await tasks.LoadContentTypes("cms", default));
        var page = Create("Article");
        await tasks.AddContentToCmpAsync(page, "T-100", "ct-article");
        Assert.True(await tasks.IsContentInTaskAsync("T-100", page.ContentGuid));
        await tasks.RemoveContentFromCmpAsync(page, "T-100");
        Assert.False(await tasks.IsContentInTaskAsync("T-100", page.ContentGuid));
        // Removing the same page a second time is expected to log
        // StructuredContentNotFoundForDelete rather than throw.
        await tasks.RemoveContentFromCmpAsync(page, "T-100");
        Assert.Contains("StructuredContentNotFoundForDelete", _logged);
        // Only Specs is expected to map, to sc-202; the new page is not part of T-200, so the map
        // holds one entry.
        Assert.Equal("sc-202", (await tasks.BuildStructuredContentIdMapAsync("T-200", new HashSet<Guid> { Specs, page.ContentGuid })).Single().Value);
        Assert.Equal(LibraryAsset, (await tasks.BuildAssetRemapAsync("T-200")).Single().Value);
        // An unknown task gives a status that is not active and logs CmpTaskNotFound.
        Assert.False(CmpTaskStatuses.IsActive(await tasks.GetTaskStatusAsync("T-404")));
        Assert.Contains("CmpTaskNotFound", _logged);
    }

    [Fact]
    public async Task Job4_PublishIsNotOfferedForContentInAnActiveTask()
    {
        Start();
        var transitions = Get<IEnumerable<IStatusTransition>>().ToList();
        // The publish transition is expected to be wrapped by the integration; check-in is checked
        // below to stay unwrapped.
        var publish = transitions.Single(t => t.Name == "publish");
        // Completed uses the Product GUID and sits in project T-200, while Free belongs to no
        // project.
        var (active, completed, free) = (Create("Active"), Create("Completed", Product), Create("Free"));
        await Get<ICmpTasksService>().AddContentToCmpAsync(active, "T-100", "ct-article");
        Get<ProjectRepository>().Save(new Project { Alias = "T-100" }, active.ContentLink);
        Get<ProjectRepository>().Save(new Project { Alias = "T-200" }, completed.ContentLink);
        Assert.False(await publish.IsAvailableAsync(active));
        Assert.True(await publish.IsAvailableAsync(completed));
        Assert.True(await publish.IsAvailableAsync(free));
        Assert.IsNotType<CmpPublishTransitionDecorator>(transitions.Single(t => t.Name == "checkIn"));
    }

    [Fact]
    public async Task Job5And7_PublishingACmpProjectRemapsAssetsAndPostsMetadata()
    {
        Start();
        var (taskAsset, libraryAsset) = (Create("Task copy", TaskAsset), Create("Library", LibraryAsset));
        var page = Create("Product", Product, new PropertyContentReference { ContentLink = taskAsset.ContentLink });
        // The binding and the property both point at the task copy, and publishing is expected to
        // move both to the library asset.
        page.Binding = new ContentBinding(taskAsset.ContentGuid);
        // The repository stores a clone, so the binding set after Create reaches it only through
        // this second save. The save reuses the link written back by Create, so it overwrites the
        // same entry.
        Get<IContentRepository>().Save(page, SaveAction.Save, AccessLevel.Edit);
        var items = new[] { page, Create("Specs", Specs), Create("Withdrawn", Withdrawn) };
        var project = Get<ProjectRepository>().Save(new Project { Alias = "T-200" }, items.Select(i => i.ContentLink));

        // evt-1 is the correlation id that the metadata is later read back under.
        Assert.All(await Get<ProjectPublisher>().PublishAsync(project, "evt-1"), r => Assert.True(r.Success));
        var published = (PageData)Get<IContentRepository>().Get(page.ContentLink)!;
        // Property[0] is the PropertyContentReference passed to Create.
        Assert.Equal(libraryAsset.ContentLink, published.Property[0].Value);
        Assert.Equal(libraryAsset.ContentGuid, published.Binding!.ContentGuid);
        var stored = await Get<ICmpClient>().SendAsync<JsonElement>("publishing-events/evt-1/metadata", HttpMethod.Get, null);
        // Of the three published items, only one metadata entry, for sc-201, is expected to be
        // stored.
        Assert.Equal("sc-201", stored.EnumerateArray().Single().GetProperty("structuredContentId").GetString());
        Assert.Contains("MissingLibraryAssetId", _logged);
        Assert.Contains("PublishingMetadataRejected", _logged);
    }

    [Fact]
    public async Task Job7_SkipsWithoutCorrelationId_AndLogsAFailedPost()
    {
        Start();
        var project = Get<ProjectRepository>().Save(new Project { Alias = "T-200" }, Create("Product", Product).ContentLink);
        // A null correlation id is expected to skip the metadata post.
        await Get<ProjectPublisher>().PublishAsync(project, null);
        Assert.Contains("LogSkippingNoCorrelationId", _logged);
        // An event id the replacement does not know is expected to make the post fail and be
        // logged.
        await Get<ProjectPublisher>().PublishAsync(project, "evt-unknown");
        Assert.Contains("LogPostFailed", _logged);
    }

    [Fact]
    public async Task Job6_CheckInsOfCmpContentSendTheLatestPreviewUrl()
    {
        Start();
        var (inProject, outside) = (Create("Article"), Create("Outside"));
        await Get<ICmpTasksService>().AddContentToCmpAsync(inProject, "T-100", "ct-article");
        await Get<ICmpTasksService>().AddContentToCmpAsync(outside, "T-100", "ct-article");
        Get<ProjectRepository>().Save(new Project { Alias = "T-100" }, inProject.ContentLink);
        var checkIn = Get<IEnumerable<IStatusTransition>>().Single(t => t.Name == "checkIn");
        // Each clone keeps the stored link and GUID, so the check-in overwrites that item and
        // raises CheckedInContent. inProject is checked in twice, and only the later name should
        // win.
        foreach (var (content, name) in new[] { (inProject, "draft"), (inProject, "final"), (outside, "outside final") })
        {
            var draft = (PageData)content.CreateWritableClone();
            draft.Name = name;
            checkIn.Execute(draft);
        }
        // Gives the handling that follows each check-in time to reach the replacement before the
        // reads below.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        // The path matches what UrlResolver builds for the name "final" with no language,
        // "/final/?preview=true", appended to the site URL given in Start.
        Assert.Equal("http://127.0.0.1:8080/final/?preview=true", (await StructuredContent(inProject.ContentGuid)).GetProperty("previewUrl").GetString());
        // Outside is in the task but in no project, so no preview URL is expected to be sent for
        // it.
        Assert.Equal(JsonValueKind.Null, (await StructuredContent(outside.ContentGuid)).GetProperty("previewUrl").ValueKind);
    }

    /// <summary>
    /// Serves every category with the same instance and reports every level as enabled. It records
    /// only EventId.Name, which is null for entries logged without a name.
    /// </summary>
    private sealed class Capture(List<string?> logged) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => logged.Add(eventId.Name);
        public bool IsEnabled(LogLevel logLevel) => true;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public void Dispose() { }
    }
}
