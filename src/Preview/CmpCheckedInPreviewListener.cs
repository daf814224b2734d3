/*
 * Listens for content check-ins. For content that belongs to a CMP task, it resolves a preview URL
 * and passes it to a debouncer. Start and Stop add and remove the event handler. The handler
 * starts the async work without awaiting it, and that work filters the content, resolves the URL
 * under a principal scope and enqueues the result, logging any exception instead of letting it
 * escape.
 */
using System;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Shell.UI.Internal;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.CmpIntegration.Preview;

internal sealed class CmpCheckedInPreviewListener : IEventListener
{
    private readonly IContentEvents _contentEvents;
    private readonly TasksService _tasksService;
    private readonly ICmpPreviewUrlResolver _previewUrlResolver;

    // The principal read from this accessor is applied through a scope on the
    // scoped accessor while the preview URL is resolved.
    private readonly IPrincipalAccessor _principalAccessor;
    /// <summary>
    /// The concrete accessor given to PrincipalScope, which sets the captured principal on it and
    /// restores the previous one when the scope is disposed.
    /// </summary>
    private readonly PrincipalAccessor _scopedPrincipalAccessor;
    private readonly ICmpPreviewDebouncer _debouncer;
    private readonly ILogger<CmpCheckedInPreviewListener> _log;

    public CmpCheckedInPreviewListener(
        IContentEvents contentEvents,
        TasksService tasksService,
        ICmpPreviewUrlResolver previewUrlResolver,
        IPrincipalAccessor principalAccessor,
        PrincipalAccessor scopedPrincipalAccessor,
        ICmpPreviewDebouncer debouncer,
        ILogger<CmpCheckedInPreviewListener> log)
    {
        _contentEvents = contentEvents;
        _tasksService = tasksService;
        _previewUrlResolver = previewUrlResolver;
        _principalAccessor = principalAccessor;
        _scopedPrincipalAccessor = scopedPrincipalAccessor;
        _debouncer = debouncer;
        _log = log;
    }

    /// <summary>
    /// Each call adds one more subscription, so calling Start twice without Stop would run the
    /// handler twice per check-in.
    /// </summary>
    public void Start() => _contentEvents.CheckedInContent += OnCheckedInContent;

    public void Stop() => _contentEvents.CheckedInContent -= OnCheckedInContent;

    /// <summary>
    /// The returned task is discarded, so the event returns as soon as HandleCheckedInAsync first
    /// awaits an incomplete task; only the method's own catch handles its failures.
    /// </summary>
    private void OnCheckedInContent(object? sender, ContentEventArgs e) => _ = HandleCheckedInAsync(e);

    // Resolve the URL for the checked-in content and hand it to the debouncer.
    // Non-CMP content and content without a resolved URL are skipped.
    internal async Task HandleCheckedInAsync(ContentEventArgs e)
    {
        try
        {
            // The emptiness check runs first, so TryGetCmpTaskId is only called with a non-empty
            // reference.
            if (ContentReference.IsNullOrEmpty(e.ContentLink)
                || !_tasksService.TryGetCmpTaskId(e.ContentLink, out var taskId))
            {
                return;
            }

            var content = e.Content;
            if (content is null)
            {
                return;
            }

            // This is null when the content is not ILocalizable or has no language, and the null
            // is passed on unchanged to the resolver and the debouncer.
            var locale = (content as ILocalizable)?.Language?.Name;

            // Resolve the preview URL under the captured principal; the scope restores
            // the previous principal when it ends.
            string resolvedUrl;
            using (new PrincipalScope(_principalAccessor.Principal, _scopedPrincipalAccessor))
            {
                // The await is inside the using, so the scope stays in place until the resolver's
                // task completes.
                resolvedUrl = await _previewUrlResolver.ResolvePreviewUrlAsync(content, locale);
            }
            // A null or empty URL stops here, so nothing is queued for that check-in.
            if (string.IsNullOrEmpty(resolvedUrl))
            {
                return;
            }

            _debouncer.Enqueue(e.ContentLink, taskId, content, resolvedUrl, locale);
        }
        catch (Exception ex)
        {
            // Always allow save; never block the editor save path.
            _log.FailedToScheduleCmpPreviewUpdate(ex, e.ContentLink);
        }
    }
}
