/*
 * Declares the structured log messages written by the CMP publishing-metadata post processor, as
 * extension methods on its typed logger. The LoggerMessage source generator completes each partial
 * method, filling the template's named placeholders from the parameters of the same name.
 */
using System;
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.CmpIntegration.Publishing;

internal static partial class CmpPublishMetadataPostProcessorExtensions
{
    /// <summary>
    /// The only message here at Information level; the other skip and failure messages are Warning
    /// or Error.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Skipping CMP publishing-metadata callback for CMP project {ProjectId}: no correlation id.")]
    public static partial void LogSkippingNoCorrelationId(this ILogger<CmpPublishMetadataPostProcessor> logger, int projectId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping CMP publishing-metadata callback for CMP project {ProjectId}: task id (project alias) is empty.")]
    public static partial void LogSkippingEmptyTaskId(this ILogger<CmpPublishMetadataPostProcessor> logger, int projectId);

    /// <summary>
    /// errorMessage is nullable, so a failed item without a message can still be logged.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Content {ContentLink} in CMP project {ProjectId} failed to publish: {ErrorMessage}")]
    public static partial void LogItemPublishFailed(this ILogger<CmpPublishMetadataPostProcessor> logger, ContentReference contentLink, int projectId, string? errorMessage);

    [LoggerMessage(Level = LogLevel.Warning, Message = "No CMP structured content matching published content {ContentGuid} in task {TaskId}; skipping its metadata entry.")]
    public static partial void LogNoMatchingStructuredContent(this ILogger<CmpPublishMetadataPostProcessor> logger, Guid contentGuid, string taskId);

    /// <summary>
    /// The Exception parameter has no placeholder in the template, so the generator attaches it to
    /// the entry as its exception instead of writing it into the text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to resolve publish metadata for content {ContentGuid} in task {TaskId}; reporting its status without url/publishedAt.")]
    public static partial void LogEnrichmentFailed(this ILogger<CmpPublishMetadataPostProcessor> logger, Exception exception, Guid contentGuid, string taskId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not resolve an absolute public URL for content {ContentGuid} in task {TaskId} (no delivery host resolved for its application); reporting its status to CMP without a public url.")]
    public static partial void LogPublicUrlUnresolved(this ILogger<CmpPublishMetadataPostProcessor> logger, Guid contentGuid, string taskId);

    /// <summary>
    /// Unlike the Warning methods, taskId and correlationId are nullable here, so this Error entry
    /// can be written with either value missing.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Publishing-metadata callback for CMP project {ProjectId} (task {TaskId}, correlation id {CorrelationId}) was cancelled; metadata was not posted to CMP.")]
    public static partial void LogPublishMetadataCancelled(this ILogger<CmpPublishMetadataPostProcessor> logger, int projectId, string? taskId, string? correlationId);

    /// <summary>
    /// The exception is attached to the entry, and the project, task and correlation ids tie the
    /// failed post to its callback.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to post publishing metadata to CMP for project {ProjectId} (task {TaskId}, correlation id {CorrelationId}).")]
    public static partial void LogPostFailed(this ILogger<CmpPublishMetadataPostProcessor> logger, Exception exception, int projectId, string? taskId, string? correlationId);
}
