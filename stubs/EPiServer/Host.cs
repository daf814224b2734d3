/*
 * Stands in for the CMS host: content repository and events, principals, URLs, transitions,
 * Intercept<T>, and start-up (AddCmsHost, StartCmsHost starting every IEventListener).
 */
using System.Security.Principal;
using EPiServer.Cms.Shell.UI.Rest.StatusTransition;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.UI.Internal;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        None = 0, Save = 1, CheckIn = 2, Publish = 4, Schedule = 8,
        ForceNewVersion = 16, ForceCurrentVersion = 32, SkipValidation = 64, DelayedPublish = 128,
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel { NoAccess, Edit }

    public interface IPrincipalAccessor
    {
        IPrincipal Principal { get; }
    }

    public class PrincipalAccessor : IPrincipalAccessor
    {
        public IPrincipal Principal { get; set; } = new GenericPrincipal(new GenericIdentity("editor"), null);
    }

    public sealed class PrincipalScope : IDisposable
    {
        private readonly PrincipalAccessor _accessor;
        private readonly IPrincipal _previous;

        public PrincipalScope(IPrincipal principal, PrincipalAccessor accessor)
        {
            (_accessor, _previous) = (accessor, accessor.Principal);
            accessor.Principal = principal;
        }

        public void Dispose() => _accessor.Principal = _previous;
    }
}

namespace EPiServer.Shell.UI.Internal
{
    public interface IEventListener
    {
        void Start();
        void Stop();
    }
}

namespace EPiServer.ServiceLocation
{
    public static class ServiceLocator
    {
        public static IServiceProvider Current { get; private set; } = null!;

        public static void SetServiceProvider(IServiceProvider provider) => Current = provider;
    }

    public static class InterceptExtensions
    {
        // Replaces every registration of T with one that hands the original instance to the interceptor.
        public static IServiceCollection Intercept<T>(this IServiceCollection services, Func<IServiceProvider, T, T> interceptor) where T : class
        {
            for (var i = 0; i < services.Count; i++)
            {
                var inner = services[i];
                if (inner.ServiceType == typeof(T))
                {
                    services[i] = new ServiceDescriptor(typeof(T), provider => interceptor(provider, (T)(inner.ImplementationInstance
                        ?? inner.ImplementationFactory?.Invoke(provider)
                        ?? ActivatorUtilities.CreateInstance(provider, inner.ImplementationType!))), inner.Lifetime);
                }
            }
            return services;
        }
    }
}

namespace EPiServer.Web.Routing
{
    public class SiteDefinition
    {
        public Uri? SiteUrl { get; set; }
    }

    /// <summary>
    /// The path comes from the content's own name alone, so parent pages add no segments, unlike
    /// the CMS resolver, whose URLs include the segments of the content's ancestors.
    /// </summary>
    public class UrlResolver(IContentRepository repository)
    {
        // A site-relative URL: the language and the name as a segment, with a preview flag when asked for.
        public virtual string? GetUrl(ContentReference contentLink, string? language, bool preview)
            => repository.Get(contentLink) is { } content
                ? $"{(string.IsNullOrEmpty(language) ? "" : "/" + language)}/{Uri.EscapeDataString(content.Name.ToLowerInvariant().Replace(' ', '-'))}/{(preview ? "?preview=true" : "")}"
                : null;
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.StatusTransition
{
    public interface IStatusTransition
    {
        string Name { get; }
        Task<bool> IsAvailableAsync(IContent content);
        ContentReference Execute(IContent content);
    }

    public abstract class StatusTransition(IContentRepository repository, string name, SaveAction action) : IStatusTransition
    {
        public string Name => name;
        public Task<bool> IsAvailableAsync(IContent content) => Task.FromResult(true);
        public ContentReference Execute(IContent content) => repository.Save(content, action, AccessLevel.Edit);
    }

    public class PublishTransition(IContentRepository repository) : StatusTransition(repository, "publish", SaveAction.Publish);

    public class CheckInTransition(IContentRepository repository) : StatusTransition(repository, "checkIn", SaveAction.CheckIn);
}

namespace EPiServer
{
    public class ContentEventArgs(ContentReference contentLink, IContent? content) : EventArgs
    {
        public ContentReference ContentLink { get; } = contentLink;
        public IContent? Content { get; } = content;
    }

    public interface IContentEvents
    {
        event EventHandler<ContentEventArgs> CheckedInContent;
    }

    public interface IContentRepository
    {
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        IContent? Get(ContentReference contentLink);
        IContent? Get(Guid contentGuid);
    }

    // One version per content item. A save stores a copy and gives the caller's item its link and GUID.
    public class InMemoryContentRepository : IContentRepository, IContentEvents
    {
        private readonly Dictionary<int, IContent> _items = [];

        public event EventHandler<ContentEventArgs>? CheckedInContent;

        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            var stored = (IContent)((IReadOnly)content).CreateWritableClone();
            lock (_items)
            {
                if (ContentReference.IsNullOrEmpty(stored.ContentLink))
                {
                    stored.ContentLink = new ContentReference(_items.Count + 1);
                }
                if (stored.ContentGuid == Guid.Empty)
                {
                    stored.ContentGuid = Guid.NewGuid();
                }
                if (action.HasFlag(SaveAction.Publish) && stored is IVersionable versionable)
                {
                    versionable.StartPublish ??= DateTime.UtcNow;
                }
                _items[stored.ContentLink.ID] = stored;
                (content.ContentLink, content.ContentGuid) = (stored.ContentLink, stored.ContentGuid);
            }
            if (action.HasFlag(SaveAction.CheckIn))
            {
                CheckedInContent?.Invoke(this, new ContentEventArgs(stored.ContentLink, stored));
            }
            return stored.ContentLink;
        }

        /// <summary>
        /// A link or GUID that is not stored gives null in this stub, unlike the CMS repository's
        /// Get, which throws ContentNotFoundException.
        /// </summary>
        public IContent? Get(ContentReference contentLink)
        {
            lock (_items)
            {
                return _items.GetValueOrDefault(contentLink.ID);
            }
        }

        public IContent? Get(Guid contentGuid)
        {
            lock (_items)
            {
                return _items.Values.FirstOrDefault(c => c.ContentGuid == contentGuid);
            }
        }
    }

    public static class CmsHost
    {
        public static IServiceCollection AddCmsHost(this IServiceCollection services, Uri? siteUrl = null)
        {
            var repository = new InMemoryContentRepository();
            var principalAccessor = new PrincipalAccessor();
            var propertyDefinitions = new PropertyDefinitionRepository();
            services.AddLogging();
            services.AddSingleton<IContentRepository>(repository).AddSingleton<IContentEvents>(repository);
            services.AddSingleton(principalAccessor).AddSingleton<IPrincipalAccessor>(principalAccessor);
            services.AddSingleton(propertyDefinitions).AddSingleton<IPropertyDefinitionRepository>(propertyDefinitions);
            services.AddSingleton<IPropertyDataFactory, PropertyDataFactory>();
            services.AddSingleton<ProjectRepository>();
            services.AddSingleton<ProjectPublisher>();
            services.AddSingleton(new SiteDefinition { SiteUrl = siteUrl });
            services.AddSingleton<UrlResolver>();
            services.AddTransient<IStatusTransition, PublishTransition>();
            services.AddTransient<IStatusTransition, CheckInTransition>();
            return services;
        }

        public static IServiceProvider StartCmsHost(this IServiceCollection services)
        {
            var provider = services.BuildServiceProvider();
            ServiceLocator.SetServiceProvider(provider);
            foreach (var listener in provider.GetServices<IEventListener>())
            {
                listener.Start();
            }
            return provider;
        }
    }
}
