/*
 * Replaces the CMP API and token endpoint: in-memory data seeded from cmp-seed.json, checks the
 * bearer token and the HMAC signature, and does the work of each path the add-on calls.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Serves the paths the add-on calls from a store loaded once from cmp-seed.json. Middleware guards
// every path but /oauth/token: it buffers the body and rebuilds method, path with query and body
// as the client signs them. It answers 401 for an unknown or expired token, and for a wrong
// signature when one is sent or RequireSignature is set. Task and event routes lock the store and
// answer 404 for unknown ids. A posted structured content gets a new id and no library asset id,
// and a repeated ContentGuid gets 409.
var app = WebApplication.CreateBuilder(args).Build();
var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cmp-seed.json")), JsonSerializerOptions.Web)!;
var tokens = new ConcurrentDictionary<string, DateTime>();

app.Use(async (context, next) =>
{
    if (context.Request.Path != "/oauth/token")
    {
        context.Request.EnableBuffering();
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        context.Request.Body.Position = 0;
        var authorization = context.Request.Headers.Authorization.ToString();
        var signature = context.Request.Headers["X-Cmp-Signature"].ToString();
        var signed = $"{context.Request.Method}\n{context.Request.Path}{context.Request.QueryString}\n{body}";
        if (!authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization[7..], out var expiresAt) || expiresAt < DateTime.UtcNow
            || (signature.Length > 0 || store.RequireSignature) && signature != Convert.ToBase64String(
                HMACSHA256.HashData(Encoding.UTF8.GetBytes(store.ClientSecret), Encoding.UTF8.GetBytes(signed))))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }
    await next(context);
});

app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials" || form["client_id"] != store.ClientId || form["client_secret"] != store.ClientSecret)
    {
        return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
    }
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = DateTime.UtcNow.AddSeconds(store.TokenLifetimeSeconds);
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = store.TokenLifetimeSeconds });
});

app.MapGet("/tasks", (string? searchKey, string? campaignId, int? offset, int? pageSize) =>
{
    lock (store)
    {
        return store.Tasks
            .Where(t => string.IsNullOrEmpty(searchKey) || t.Name.Contains(searchKey, StringComparison.OrdinalIgnoreCase) || t.Id == searchKey)
            .Where(t => string.IsNullOrEmpty(campaignId) || t.CampaignId == campaignId)
            .Skip(offset ?? 0).Take(pageSize ?? 100).ToList();
    }
});

app.MapGet("/tasks/{id}", (string id) => InTask(id, task => Results.Ok(task)));

app.MapGet("/tasks/{id}/assets", (string id) => InTask(id, task => Results.Ok(task.Assets)));

app.MapGet("/tasks/{id}/structured-contents", (string id) => InTask(id, task => Results.Ok(task.StructuredContents.ToList())));

app.MapPost("/tasks/{id}/structured-contents", (string id, StructuredContent posted) => InTask(id, task =>
{
    if (task.StructuredContents.Exists(s => s.ContentGuid == posted.ContentGuid))
    {
        return Results.Conflict();
    }
    task.StructuredContents.Add(posted = posted with { Id = Guid.NewGuid().ToString("N"), LibraryAssetId = null });
    return Results.Ok(posted);
}));

app.MapPatch("/tasks/{id}/structured-contents/{contentId}", (string id, string contentId, StructuredContent patch) => InTask(id, task =>
{
    var index = task.StructuredContents.FindIndex(s => s.Id == contentId);
    if (index < 0)
    {
        return Results.NotFound();
    }
    task.StructuredContents[index] = task.StructuredContents[index] with { PreviewUrl = patch.PreviewUrl };
    return Results.Ok(task.StructuredContents[index]);
}));

app.MapDelete("/tasks/{id}/structured-contents/{contentId}", (string id, string contentId)
    => InTask(id, task => task.StructuredContents.RemoveAll(s => s.Id == contentId) > 0 ? Results.NoContent() : Results.NotFound()));

app.MapGet("/structured-content/content-types", (string source)
    => store.ContentTypes.Where(t => t.Source == source).Select(t => new { t.Id, t.Name }));

app.MapGet("/publishing-events/{id}/metadata", (string id)
    => InEvent(id, metadata => Results.Ok(metadata.ToList())));

app.MapPost("/publishing-events/{id}/metadata", (string id, List<MetadataEntry> entries) => InEvent(id, metadata =>
{
    var refused = entries.Where(e => e.LibraryAssetId is null || !store.Library.Contains(e.LibraryAssetId) || string.IsNullOrEmpty(e.Status)).ToList();
    metadata.AddRange(entries.Except(refused));
    return Results.Ok(new
    {
        accepted = entries.Count - refused.Count,
        errors = refused.Select(e => new { e.LibraryAssetId, message = "Not in the library, or no status." }),
    });
}));

app.Run();

IResult InTask(string id, Func<CmpTask, IResult> action)
{
    lock (store)
    {
        return store.Tasks.Find(t => t.Id == id) is { } task ? action(task) : Results.NotFound();
    }
}

IResult InEvent(string id, Func<List<MetadataEntry>, IResult> action)
{
    lock (store)
    {
        return store.PublishingEvents.TryGetValue(id, out var metadata) ? action(metadata) : Results.NotFound();
    }
}

internal sealed record Store(string ClientId, string ClientSecret, bool RequireSignature, int TokenLifetimeSeconds, List<CmpTask> Tasks,
    List<ContentType> ContentTypes, HashSet<string> Library, Dictionary<string, List<MetadataEntry>> PublishingEvents);

internal sealed record CmpTask(string Id, string Name, string Reference, string? CampaignId, string Status,
    List<StructuredContent> StructuredContents, List<TaskAsset> Assets);

internal sealed record StructuredContent(string? Id, Guid ContentGuid, string ContentTypeId, string? Name, string? PreviewUrl, string? LibraryAssetId);

internal sealed record TaskAsset(Guid Guid, Guid? LibraryGuid);

internal sealed record ContentType(string Id, string Name, string Source);

internal sealed record MetadataEntry(string? LibraryAssetId, string? StructuredContentId, string? Status, string? PublicUrl, DateTime? PublishedAt);
