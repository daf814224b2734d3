/*
 * One published item's metadata for a CMP publishing event.
 */
namespace EPiServer.Cms.CmpIntegration.Models;

internal sealed record CmpPublishingMetadataEntry(
    string TaskId,
    Guid ContentGuid,
    string StructuredContentId,
    string Status,
    string? PublicUrl,
    DateTime? PublishedAt)
{
    public string? LibraryAssetId { get; init; }
}
