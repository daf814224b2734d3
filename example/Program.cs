/*
 * Does the CMS host's part: builds the container with the host stand-in and AddCmpIntegration
 * (cmp.settings.json), then drives each job on content it creates and prints the results.
 */
using System.Net.Http;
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

// The "cmp" section of cmp.settings.json becomes the client options, and "siteUrl" becomes the
// site address given to AddCmsHost.
var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cmp.settings.json"))).RootElement;
// JsonSerializerOptions.Web uses camelCase names and matches them case-insensitively, so the
// settings keys can be written in camelCase.
var cmp = settings.GetProperty("cmp").Deserialize<CmpClientOptions>(JsonSerializerOptions.Web)!;
var services = new ServiceCollection().AddCmsHost(new Uri(settings.GetProperty("siteUrl").GetString()!));
// HttpClient's own request logging is kept at Warning, so the single-line console output shows
// mainly the add-on's messages.
services.AddLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true).AddFilter("System.Net.Http", LogLevel.Warning));
// Only the token URL, API URL, client id and secret are copied from the parsed section; other
// option fields, such as UserId or UseHmacAuthentication, are not passed on here.
services.AddCmpIntegration(o => (o.TokenUrl, o.ApiUrl, o.ClientId, o.ClientSecret) = (cmp.TokenUrl, cmp.ApiUrl, cmp.ClientId, cmp.ClientSecret));
var host = services.StartCmsHost();

var repository = host.GetRequiredService<IContentRepository>();
var projects = host.GetRequiredService<ProjectRepository>();
var tasks = host.GetRequiredService<ICmpTasksService>();
var client = host.GetRequiredService<ICmpClient>();
var transitions = host.GetServices<IStatusTransition>().ToList();
var (publish, checkIn) = (transitions.First(t => t.Name == "publish"), transitions.First(t => t.Name == "checkIn"));

// Saves a page built from the name, the optional GUID and the properties with Edit access, and
// returns that same instance to the caller.
PageData Create(string name, Guid guid = default, params PropertyData[] properties)
{
    var page = new PageData { Name = name, ContentGuid = guid };
    page.Property.AddRange(properties);
    repository.Save(page, SaveAction.Save, AccessLevel.Edit);
    return page;
}

// LoadTasksAsync logs any failure and returns an empty sequence, so an unreachable CMP prints an
// empty list instead of stopping the program.
Console.WriteLine("Tasks: " + string.Join(", ", await tasks.LoadTasksAsync()));
// LoadContentTypes has no catch, so a failed call here ends the program with its exception.
Console.WriteLine("Content types (cms): " + string.Join(", ", await tasks.LoadContentTypes("cms", default)));

var article = Create("Spring launch");
// Giving the project an alias makes it a CMP project whose task id is "T-100", and the article
// becomes an item of it.
projects.Save(new Project { Alias = "T-100" }, article.ContentLink);
// Registers the article as structured content of type "ct-article" in task T-100; a failure is
// only logged, and the next line would then print false.
await tasks.AddContentToCmpAsync(article, "T-100", "ct-article");
Console.WriteLine($"Added {article.ContentGuid} to T-100: in task = {await tasks.IsContentInTaskAsync("T-100", article.ContentGuid)}");
// Expected to print false if the publish transition is the CMP decorator and T-100's status counts
// as active, because the article is now listed in that task.
Console.WriteLine($"Publish offered for content in active task T-100: {await publish.IsAvailableAsync(article)}");

foreach (var name in new[] { "Spring launch draft", "Spring launch final" })
{
    var draft = (PageData)article.CreateWritableClone();
    draft.Name = name;
    checkIn.Execute(draft);
}
// The wait is longer than the debouncer's 500 ms quiet period, so a debounced preview update has
// had time to reach CMP before it is read back.
await Task.Delay(TimeSpan.FromSeconds(2));
// Reads T-100's structured contents directly from the API; First throws if the article has no
// entry, for example when the earlier add failed.
var structuredContents = await client.SendAsync<JsonElement>("tasks/T-100/structured-contents", HttpMethod.Get, null);
Console.WriteLine("Preview URL on CMP after two check-ins: " + structuredContents.EnumerateArray()
    .First(s => s.GetProperty("contentGuid").GetGuid() == article.ContentGuid).GetProperty("previewUrl"));

// Finds the article's structured-content id and deletes it; a missing entry or a failed request is
// only logged.
await tasks.RemoveContentFromCmpAsync(article, "T-100");
Console.WriteLine($"Removed from T-100: in task = {await tasks.IsContentInTaskAsync("T-100", article.ContentGuid)}");

var taskAsset = Create("Hero image (task copy)", Guid.Parse("a0000000-0000-0000-0000-000000000001"));
var libraryAsset = Create("Hero image (library)", Guid.Parse("b0000000-0000-0000-0000-000000000001"));
// The product page points at the task copy of the asset through a content-reference property and a
// binding; the last output lines print both values again after publishing.
var productPage = Create("Product page", Guid.Parse("20000000-0000-0000-0000-000000000001"), new PropertyContentReference { ContentLink = taskAsset.ContentLink });
productPage.Binding = new ContentBinding(taskAsset.ContentGuid);
repository.Save(productPage, SaveAction.Save, AccessLevel.Edit);
var specs = Create("Product specs", Guid.Parse("20000000-0000-0000-0000-000000000002"));
// The project returned by Save is the one passed to the publisher, with both pages as its items.
var project = projects.Save(new Project { Alias = "T-200" }, productPage.ContentLink, specs.ContentLink);
Console.WriteLine($"Publish offered for content in completed task T-200: {await publish.IsAvailableAsync(productPage)}");

// "evt-1" is the correlation id, which the metadata post-processor uses as the CMP publishing
// event that receives the published items' metadata.
var results = await host.GetRequiredService<ProjectPublisher>().PublishAsync(project, "evt-1");
Console.WriteLine("Published: " + string.Join(", ", results.Select(r => $"{r.Content.Name}={r.Success}")));
// The page is read back from the repository, so the output shows what was stored by publishing and
// not the local instance.
var published = (PageData)repository.Get(productPage.ContentLink)!;
// Property[0] is the content reference added when the page was created; the null-forgiving Binding
// access expects publishing to have kept a binding.
Console.WriteLine($"Hero {taskAsset.ContentLink} -> {published.Property[0].Value}, binding {taskAsset.ContentGuid} -> {published.Binding!.ContentGuid} (library asset {libraryAsset.ContentLink})");
Console.WriteLine("Metadata on CMP event evt-1: " + await client.SendAsync<JsonElement>("publishing-events/evt-1/metadata", HttpMethod.Get, null));
