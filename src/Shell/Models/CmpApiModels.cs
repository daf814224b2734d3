/*
 * CMP's answers as the tasks service reads them.
 */
namespace EPiServer.Cms.CmpIntegration.Shell.Models;

/// <summary>
/// Status is what GetTaskStatusAsync returns and what the publish decorator checks with
/// CmpTaskStatuses.IsActive.
/// </summary>
internal sealed record CmpTask(string Id, string Name, string Reference, string? CampaignId, string Status);

/// <summary>
/// Id is CMP's own id used in request paths, ContentGuid links the entry to CMS content, and
/// LibraryAssetId feeds the publishing metadata.
/// </summary>
internal sealed record CmpStructuredContent(string Id, Guid ContentGuid, string ContentTypeId, string? PreviewUrl, string? LibraryAssetId);

/// <summary>
/// A null LibraryGuid leaves the asset out of the asset remap.
/// </summary>
internal sealed record CmpTaskAsset(Guid Guid, Guid? LibraryGuid);

internal sealed record CmpContentType(string Id, string Name);

internal sealed record CmpPublishingMetadataResult(IReadOnlyList<CmpPublishingMetadataError> Errors);

internal sealed record CmpPublishingMetadataError(string? LibraryAssetId, string Message);
