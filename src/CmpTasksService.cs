/*
 * CMP task operations through ICmpClient under the first option set; failures are logged.
 */
using System.Net;
using System.Net.Http;
using EPiServer.Cms.CmpIntegration.CmpClient;
using EPiServer.Cms.CmpIntegration.Models;
using EPiServer.Cms.CmpIntegration.Shell.Models;
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.CmpIntegration;

/// <summary>
/// Each call resolves the first option set through the private SendAsync. LoadTasksAsync,
/// AddContentToCmpAsync, RemoveContentFromCmpAsync and SendPreviewUrlAsync log and swallow any
/// exception, including missing configuration. GetTaskStatusAsync catches only 404, and the other
/// methods let failures reach the caller.
/// </summary>
internal sealed class CmpTasksService : ICmpTasksService
{
    private readonly ICmpClient _client;
    private readonly ICmpOptionsFactory _optionsFactory;
    private readonly ILogger<CmpTasksService> _log;

    public CmpTasksService(ICmpClient client, ICmpOptionsFactory optionsFactory, ILogger<CmpTasksService> log)
    {
        _client = client;
        _optionsFactory = optionsFactory;
        _log = log;
    }

    public async Task<IEnumerable<TaskDto>> LoadTasksAsync(
        string? searchKey = null,
        string? campaignId = null,
        int offset = 0,
        int pageSize = 100,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Null filters become empty query values, and every value is escaped, so a searchKey
            // of "a&b" is sent as a%26b.
            var tasks = await SendAsync<List<CmpTask>>(
                $"tasks?searchKey={Uri.EscapeDataString(searchKey ?? "")}&campaignId={Uri.EscapeDataString(campaignId ?? "")}&offset={offset}&pageSize={pageSize}",
                HttpMethod.Get, null, cancellationToken);
            // Select is lazy, so the DTOs are built when the caller enumerates the result.
            return tasks.Select(t => new TaskDto(t.Id, t.Name, t.Reference));
        }
        catch (Exception ex)
        {
            _log.FailedToLoadCmpTasks(ex);
            return [];
        }
    }

    public async Task AddContentToCmpAsync(IContent content, string taskId, string contentTypeGuid, CancellationToken cancellationToken = default)
    {
        try
        {
            // CMP's answer is deserialized but not used.
            await SendAsync<CmpStructuredContent>($"{TaskUri(taskId)}/structured-contents", HttpMethod.Post,
                new { contentGuid = content.ContentGuid, contentTypeId = contentTypeGuid, name = content.Name }, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.FailedToAddContentToTask(ex, content.ContentLink, taskId);
        }
    }

    public async Task RemoveContentFromCmpAsync(IContent content, string taskId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Deleting needs CMP's own structured-content id, so the task's list is fetched and
            // matched by content GUID first.
            if (await FindStructuredContentAsync(taskId, content.ContentGuid, cancellationToken) is not { } structuredContent)
            {
                _log.StructuredContentNotFoundForDelete(content.ContentLink, content.ContentGuid, taskId);
                return;
            }
            // A delete answer with an empty body comes back as default, which is why object is
            // enough for T.
            await SendAsync<object>($"{TaskUri(taskId)}/structured-contents/{structuredContent.Id}", HttpMethod.Delete, null, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.FailedToRemoveStructuredContent(ex, content.ContentLink, taskId);
        }
    }

    /// <summary>
    /// There is no catch, so failures reach the caller.
    /// </summary>
    public async Task<IEnumerable<string>> LoadContentTypes(string source, CancellationToken cancellationToken)
        => (await SendAsync<List<CmpContentType>>($"structured-content/content-types?source={Uri.EscapeDataString(source)}", HttpMethod.Get, null, cancellationToken))
            .Select(t => t.Id);

    public async Task SendPreviewUrlAsync(IContent content, string taskId, string previewUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            if (await FindStructuredContentAsync(taskId, content.ContentGuid, cancellationToken) is not { } structuredContent)
            {
                _log.StructuredContentNotFoundForPreview(content.ContentLink, content.ContentGuid, taskId);
                return;
            }
            // The PATCH body holds only previewUrl, using the id found by the same lookup as
            // removal.
            await SendAsync<CmpStructuredContent>($"{TaskUri(taskId)}/structured-contents/{structuredContent.Id}", HttpMethod.Patch, new { previewUrl }, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.FailedToSendPreviewUrl(ex, content.ContentLink, taskId);
        }
    }

    /// <summary>
    /// Maps content GUID to CMP structured-content id for only the requested GUIDs; ToDictionary
    /// throws ArgumentException if CMP lists the same GUID twice in the task.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, string>> BuildStructuredContentIdMapAsync(
        string taskId,
        IReadOnlySet<Guid> contentGuids,
        CancellationToken cancellationToken = default)
        => (await GetStructuredContentsAsync(taskId, cancellationToken))
            .Where(s => contentGuids.Contains(s.ContentGuid))
            .ToDictionary(s => s.ContentGuid, s => s.Id);

    /// <summary>
    /// Maps each task asset's GUID to its library GUID and leaves out assets without one; duplicate
    /// asset GUIDs throw.
    /// </summary>
    public async Task<IDictionary<Guid, Guid>> BuildAssetRemapAsync(string taskId, CancellationToken cancellationToken = default)
        => (await SendAsync<List<CmpTaskAsset>>($"{TaskUri(taskId)}/assets", HttpMethod.Get, null, cancellationToken))
            .Where(a => a.LibraryGuid is not null)
            .ToDictionary(a => a.Guid, a => a.LibraryGuid!.Value);

    /// <summary>
    /// A 404 is logged and returns an empty string; any other failure propagates.
    /// </summary>
    public async Task<string> GetTaskStatusAsync(string taskId, CancellationToken cancellationToken = default)
    {
        try
        {
            return (await SendAsync<CmpTask>(TaskUri(taskId), HttpMethod.Get, null, cancellationToken)).Status;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _log.CmpTaskNotFound(taskId);
            return string.Empty;
        }
    }

    /// <summary>
    /// True when the task's structured contents include the GUID; request failures propagate rather
    /// than giving false.
    /// </summary>
    public async Task<bool> IsContentInTaskAsync(string taskId, Guid contentGuid, CancellationToken cancellationToken = default)
        => await FindStructuredContentAsync(taskId, contentGuid, cancellationToken) is not null;

    /// <summary>
    /// Entries are grouped by task, so each task's structured contents are fetched once. Each entry
    /// gets CMP's library asset id for its structured-content id, entries without one are logged
    /// and dropped, and nothing is posted if none remain.
    /// </summary>
    public async Task PostPublishingMetadataAsync(
        string publishingEventId,
        IReadOnlyList<CmpPublishingMetadataEntry> data,
        CancellationToken cancellationToken = default)
    {
        List<CmpPublishingMetadataEntry> payload = [];
        foreach (var entries in data.GroupBy(e => e.TaskId))
        {
            // Duplicate structured-content ids in CMP's answer make ToDictionary throw.
            var libraryAssetIds = (await GetStructuredContentsAsync(entries.Key, cancellationToken)).ToDictionary(s => s.Id, s => s.LibraryAssetId);
            foreach (var entry in entries)
            {
                // GetValueOrDefault gives null for an id the task does not list, so unknown ids
                // and empty library asset ids are both skipped.
                if (string.IsNullOrEmpty(libraryAssetIds.GetValueOrDefault(entry.StructuredContentId)))
                {
                    _log.MissingLibraryAssetId(entry.ContentGuid, entries.Key);
                    continue;
                }
                // The with expression copies the record, so the caller's entries are left
                // unchanged.
                payload.Add(entry with { LibraryAssetId = libraryAssetIds[entry.StructuredContentId] });
            }
        }
        if (payload.Count == 0)
        {
            return;
        }
        var result = await SendAsync<CmpPublishingMetadataResult>($"publishing-events/{Uri.EscapeDataString(publishingEventId)}/metadata", HttpMethod.Post, payload, cancellationToken);
        // Rejected entries are only logged, with their count and each library asset id with its
        // message.
        if (result.Errors.Count > 0)
        {
            _log.PublishingMetadataRejected(result.Errors.Count, publishingEventId, string.Join("; ", result.Errors.Select(e => $"{e.LibraryAssetId}: {e.Message}")));
        }
    }

    /// <summary>
    /// Escaping keeps the id a single path segment, so "a/b" becomes a%2Fb.
    /// </summary>
    private static string TaskUri(string taskId) => $"tasks/{Uri.EscapeDataString(taskId)}";

    private async Task<CmpStructuredContent?> FindStructuredContentAsync(string taskId, Guid contentGuid, CancellationToken cancellationToken)
        => (await GetStructuredContentsAsync(taskId, cancellationToken)).Find(s => s.ContentGuid == contentGuid);

    private Task<List<CmpStructuredContent>> GetStructuredContentsAsync(string taskId, CancellationToken cancellationToken)
        => SendAsync<List<CmpStructuredContent>>($"{TaskUri(taskId)}/structured-contents", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// The cancellation token is passed to both the option lookup and the request.
    /// </summary>
    private async Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object? data, CancellationToken cancellationToken)
        => await _client.SendAsync<T>(await CmpClient.CmpClient.FirstOptionSetAsync(_optionsFactory, cancellationToken), relativeUri, method, data, cancellationToken);
}
