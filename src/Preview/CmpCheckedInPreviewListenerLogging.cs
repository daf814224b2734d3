/*
 * Log messages of the check-in preview listener.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.CmpIntegration.Preview;

internal static partial class CmpCheckedInPreviewListenerLogging
{
    /// <summary>
    /// The LoggerMessage source generator implements this method; the exception is attached to the
    /// entry, and the content link fills {ContentLink}.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to schedule a CMP preview update for content {ContentLink}")]
    public static partial void FailedToScheduleCmpPreviewUpdate(this ILogger<CmpCheckedInPreviewListener> logger, Exception exception, ContentReference contentLink);
}
