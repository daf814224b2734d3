/*
 * Sends one preview URL per content link after a quiet period; the latest URL wins.
 */
using System.Collections.Concurrent;
using EPiServer.Core;

namespace EPiServer.Cms.CmpIntegration.Preview;

internal sealed class CmpPreviewDebouncer : ICmpPreviewDebouncer
{
    /// <summary>
    /// The time during which no further enqueue may arrive for the same content link before its URL
    /// is sent.
    /// </summary>
    internal static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(500);

    private readonly ICmpTasksService _tasksService;
    /// <summary>
    /// Holds at most one pending cancellation source per content link, always the one from the
    /// newest enqueue.
    /// </summary>
    private readonly ConcurrentDictionary<ContentReference, CancellationTokenSource> _pending = new();

    public CmpPreviewDebouncer(ICmpTasksService tasksService)
    {
        _tasksService = tasksService;
    }

    public void Enqueue(ContentReference contentLink, string taskId, IContent content, string previewUrl, string locale)
    {
        var pending = new CancellationTokenSource();
        // Adds the new source, or cancels the source already pending for this link and replaces
        // it, so only the latest URL's delay can finish.
        _pending.AddOrUpdate(contentLink, pending, (_, previous) =>
        {
            previous.Cancel();
            return pending;
        });
        // The send is not awaited, so Enqueue returns at once while the delay runs.
        _ = SendAfterQuietPeriodAsync(contentLink, taskId, content, previewUrl, pending);
    }

    private async Task SendAfterQuietPeriodAsync(ContentReference contentLink, string taskId, IContent content, string previewUrl, CancellationTokenSource pending)
    {
        try
        {
            await Task.Delay(QuietPeriod, pending.Token);
        }
        catch (OperationCanceledException)
        {
            // A later check-in of the same content replaced this URL.
            return;
        }
        // Removes the entry only if it still holds this source, so a newer enqueue stored in the
        // meantime is kept.
        _pending.TryRemove(KeyValuePair.Create(contentLink, pending));
        await _tasksService.SendPreviewUrlAsync(content, taskId, previewUrl);
    }
}
