/*
 * Declares the task operations against the platform: listing tasks, adding and removing CMS
 * content in a task, loading content types, sending preview URLs, building id and asset GUID maps,
 * reading task status, checking whether content belongs to a task, and posting publishing
 * metadata.
 */
using EPiServer.Cms.CmpIntegration.CmpClient;
using EPiServer.Cms.CmpIntegration.Shell.Models;
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.CmpIntegration
{
    internal interface ICmpTasksService
    {
        /// <summary>
        /// Loads a list of CMP tasks.
        /// </summary>
        /// <param name="searchKey">Search key phrase to filter tasks by name or contentId.</param>
        /// <param name="campaignId">Campaign id to filter tasks by campaignId.</param>
        /// <param name="pageSize">The maximum number of tasks to return.</param>
        Task<IEnumerable<TaskDto>> LoadTasksAsync(
            string? searchKey = null,
            string? campaignId = null,
            int offset = 0,
            int pageSize = 100,
            CancellationToken cancellationToken = default);

        Task AddContentToCmpAsync(IContent content, string taskId, string contentTypeGuid, CancellationToken cancellationToken = default);
        Task RemoveContentFromCmpAsync(IContent content, string taskId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the other members, the cancellation token here has no default.
        /// </summary>
        Task<IEnumerable<string>> LoadContentTypes(string source, CancellationToken cancellationToken);

        Task SendPreviewUrlAsync(IContent content, string taskId, string previewUrl, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes a set, so each content GUID is requested at most once per call.
        /// </summary>
        Task<IReadOnlyDictionary<Guid, string>> BuildStructuredContentIdMapAsync(
            string taskId,
            IReadOnlySet<Guid> contentGuids,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// CmpAssetRemapPublishPreProcessor reads the keys as GUIDs to replace and the values as
        /// their replacements, and skips the project when this map is empty.
        /// </summary>
        Task<IDictionary<Guid, Guid>> BuildAssetRemapAsync(string taskId, CancellationToken cancellationToken = default);

        Task<string> GetTaskStatusAsync(string taskId, CancellationToken cancellationToken = default);

        Task<bool> IsContentInTaskAsync(string taskId, Guid contentGuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Metadata entries are grouped under a single publishing event id.
        /// </summary>
        Task PostPublishingMetadataAsync(
            string publishingEventId,
            IReadOnlyList<Models.CmpPublishingMetadataEntry> data,
            CancellationToken cancellationToken = default);
    }
}
