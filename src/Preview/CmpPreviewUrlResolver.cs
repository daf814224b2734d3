/*
 * A content item's absolute preview URL, from the host's URL resolving and the site's address.
 */
using EPiServer.Core;
using EPiServer.Web.Routing;

namespace EPiServer.Cms.CmpIntegration.Preview;

internal sealed class CmpPreviewUrlResolver : ICmpPreviewUrlResolver
{
    private readonly UrlResolver _urlResolver;
    private readonly SiteDefinition _siteDefinition;

    public CmpPreviewUrlResolver(UrlResolver urlResolver, SiteDefinition siteDefinition)
    {
        _urlResolver = urlResolver;
        _siteDefinition = siteDefinition;
    }

    public Task<string?> ResolvePreviewUrlAsync(IContent content, string locale)
        => Task.FromResult(_siteDefinition.SiteUrl is { } site && _urlResolver.GetUrl(content.ContentLink, locale, preview: true) is { } path
            ? new Uri(site, path).ToString()
            : null);
}
