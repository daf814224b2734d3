/*
 * Declares queuing of a content preview URL for a task and locale.
 */
using EPiServer.Core;

namespace EPiServer.Cms.CmpIntegration.Preview
{
    internal interface ICmpPreviewDebouncer
    {
        void Enqueue(ContentReference contentLink, string taskId, IContent content, string previewUrl, string locale);
    }
}
