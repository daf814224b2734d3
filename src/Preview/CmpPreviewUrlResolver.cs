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
        => Task.FromResult(AbsoluteUrl(_urlResolver, _siteDefinition, content.ContentLink, locale, preview: true));

    /// <summary>The host's URL for the content on the site's address; null where the host has either none.</summary>
    internal static string? AbsoluteUrl(UrlResolver urlResolver, SiteDefinition siteDefinition, ContentReference contentLink, string? language, bool preview)
        => siteDefinition.SiteUrl is { } site && urlResolver.GetUrl(contentLink, language, preview) is { } path ? new Uri(site, path).ToString() : null;
}
