/*
 * Declares logging extension methods on ILogger<CmpTasksService> whose bodies the LoggerMessage
 * source generator writes, which is why the class and methods are partial. Each message
 * placeholder binds by name to the matching parameter, and the generator reports an error if a
 * placeholder has no such parameter. Warnings cover absent tasks, structured content or asset ids
 * and rejected publishing entries. Errors cover caught exceptions, which go in the Exception
 * parameter and are attached to the log entry rather than formatted into the text.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.CmpIntegration;

internal static partial class CmpTasksServiceLogging
{
    /// <summary>
    /// Logged as a warning, not an error, because a 404 is tolerated and the task counts as
    /// inactive.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "CMP task {TaskId} not found (404); treating it as inactive.")]
    public static partial void CmpTaskNotFound(this ILogger<CmpTasksService> logger, string taskId);

    /// <summary>
    /// No placeholders, so the failure details are carried only by the exception.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to load CMP tasks")]
    public static partial void FailedToLoadCmpTasks(this ILogger<CmpTasksService> logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to add content {ContentLink} to CMP task {TaskId}")]
    public static partial void FailedToAddContentToTask(this ILogger<CmpTasksService> logger, Exception exception, ContentReference contentLink, string taskId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "No CMP structured content matching CMS content {ContentLink} (GUID {ContentGuid}) found in CMP task {TaskId}. Skipping CMP delete.")]
    public static partial void StructuredContentNotFoundForDelete(this ILogger<CmpTasksService> logger, ContentReference contentLink, Guid contentGuid, string taskId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to remove structured content for CMS content {ContentLink} from CMP task {TaskId}")]
    public static partial void FailedToRemoveStructuredContent(this ILogger<CmpTasksService> logger, Exception exception, ContentReference contentLink, string taskId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "No CMP structured content matching CMS content {ContentLink} (GUID {ContentGuid}) found in CMP task {TaskId}. Skipping preview update.")]
    public static partial void StructuredContentNotFoundForPreview(this ILogger<CmpTasksService> logger, ContentReference contentLink, Guid contentGuid, string taskId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to send preview URL for content {ContentLink} to CMP task {TaskId}")]
    public static partial void FailedToSendPreviewUrl(this ILogger<CmpTasksService> logger, Exception exception, ContentReference contentLink, string taskId);

    /// <summary>
    /// Logged as a warning because the content is excluded from the payload rather than reported as
    /// a failure.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "No CMP library asset id for CMS content {ContentGuid} in CMP task {TaskId}; excluding it from the publishing-metadata payload.")]
    public static partial void MissingLibraryAssetId(this ILogger<CmpTasksService> logger, Guid contentGuid, string taskId);

    /// <summary>
    /// Errors arrives as one preformatted string, while ErrorCount is logged as its own structured
    /// value.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "CMP rejected {ErrorCount} publishing-metadata entries for publishing event {PublishingEventId}: {Errors}")]
    public static partial void PublishingMetadataRejected(this ILogger<CmpTasksService> logger, int errorCount, string publishingEventId, string errors);
}
