/*
 * After a CMP project is published, posts its published items' metadata to the CMP publishing
 * event named by the correlation id. Problems are logged, never thrown.
 */
using EPiServer.Cms.CmpIntegration.Models;
using EPiServer.Cms.CmpIntegration.Preview;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.CmpIntegration.Publishing;

/// <summary>
/// Does nothing for a project without an alias, and logs and stops when the correlation id or the
/// task id is empty.
/// </summary>
internal sealed class CmpPublishMetadataPostProcessor : IProjectPublishPostProcessor
{
    /// <summary>
    /// Every entry sent from here carries this status.
    /// </summary>
    private const string PublishedStatus = "Published";

    private readonly ICmpTasksService _tasksService;
    private readonly UrlResolver _urlResolver;
    private readonly SiteDefinition _siteDefinition;
    private readonly ILogger<CmpPublishMetadataPostProcessor> _log;

    public CmpPublishMetadataPostProcessor(
        ICmpTasksService tasksService,
        UrlResolver urlResolver,
        SiteDefinition siteDefinition,
        ILogger<CmpPublishMetadataPostProcessor> log)
    {
        _tasksService = tasksService;
        _urlResolver = urlResolver;
        _siteDefinition = siteDefinition;
        _log = log;
    }

    public async Task AfterPublishAsync(Project project, IReadOnlyList<ProjectItemPublishResult> results, string? correlationId, CancellationToken cancellationToken)
    {
        if (!project.IsCmpProject)
        {
            return;
        }
        var taskId = project.CmpTaskId;
        if (string.IsNullOrEmpty(correlationId))
        {
            _log.LogSkippingNoCorrelationId(project.ID);
            return;
        }
        if (string.IsNullOrEmpty(taskId))
        {
            _log.LogSkippingEmptyTaskId(project.ID);
            return;
        }

        try
        {
            // Failed items are logged and left out of the metadata.
            foreach (var failed in results.Where(r => !r.Success))
            {
                _log.LogItemPublishFailed(failed.Content.ContentLink, project.ID, failed.ErrorMessage);
            }
            var published = results.Where(r => r.Success).Select(r => r.Content).ToList();
            // A single lookup maps all the published GUIDs to CMP structured-content ids.
            var structuredContentIds = await _tasksService.BuildStructuredContentIdMapAsync(
                taskId, published.Select(c => c.ContentGuid).ToHashSet(), cancellationToken);

            List<CmpPublishingMetadataEntry> entries = [];
            foreach (var content in published)
            {
                // Published content that CMP does not list in the task is logged and skipped.
                if (!structuredContentIds.TryGetValue(content.ContentGuid, out var structuredContentId))
                {
                    _log.LogNoMatchingStructuredContent(content.ContentGuid, taskId);
                    continue;
                }
                string? publicUrl = null;
                DateTime? publishedAt = null;
                try
                {
                    // Content that is not IVersionable or has no StartPublish throws into the
                    // catch below. The catch resets both values, so such an item still gets an
                    // entry, with no URL and no date.
                    publishedAt = (content as IVersionable)?.StartPublish
                        ?? throw new InvalidOperationException($"Content {content.ContentLink} has no publish date.");
                    // Uses the content's language name when it is ILocalizable and a null language
                    // otherwise, and asks for the public URL rather than the preview URL.
                    publicUrl = CmpPreviewUrlResolver.AbsoluteUrl(_urlResolver, _siteDefinition, content.ContentLink, (content as ILocalizable)?.Language.Name, preview: false);
                    if (publicUrl is null)
                    {
                        _log.LogPublicUrlUnresolved(content.ContentGuid, taskId);
                    }
                }
                catch (Exception ex)
                {
                    (publicUrl, publishedAt) = (null, null);
                    _log.LogEnrichmentFailed(ex, content.ContentGuid, taskId);
                }
                // Each matched item gets an entry even when its URL or date could not be filled
                // in.
                entries.Add(new(taskId, content.ContentGuid, structuredContentId, PublishedStatus, publicUrl, publishedAt));
            }

            // PostPublishingMetadataAsync then drops entries that have no library asset id on CMP.
            await _tasksService.PostPublishingMetadataAsync(correlationId, entries, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and any other exception are only logged, so a failure here never
            // reaches the publish caller.
            _log.LogPublishMetadataCancelled(project.ID, taskId, correlationId);
        }
        catch (Exception ex)
        {
            _log.LogPostFailed(ex, project.ID, taskId, correlationId);
        }
    }
}
