/*
 * Declares resolving a content item's preview URL for a locale, possibly null.
 */
using EPiServer.Core;
using System.Threading.Tasks;

namespace EPiServer.Cms.CmpIntegration.Preview
{
    internal interface ICmpPreviewUrlResolver
    {
        Task<string?> ResolvePreviewUrlAsync(IContent content, string locale);
    }
}
