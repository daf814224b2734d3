/*
 * Registers the integration. It binds CmpClientOptions through the caller's delegate, registers
 * the CMP client, the task services, the check-in preview listener with its resolver and debouncer,
 * and the project publish pre- and post-processor, and wraps the publish and schedule-for-publish
 * status transitions in CmpPublishTransitionDecorator; all other transitions are returned unwrapped.
 */
using EPiServer.Cms.CmpIntegration;
using EPiServer.Cms.CmpIntegration.AssetMapping;
using EPiServer.Cms.CmpIntegration.CmpClient;
using EPiServer.Cms.CmpIntegration.Preview;
using EPiServer.Cms.CmpIntegration.Publishing;
using EPiServer.Cms.Shell.UI.Rest.StatusTransition;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Shell.UI.Internal;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace EPiServer.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Unless ClientId and ClientSecret are set elsewhere, they stay null, and the options
        /// factory then returns no option sets.
        /// </summary>
        public static IServiceCollection AddCmpIntegration(this IServiceCollection services)
            => services.AddCmpIntegration(_ => { });

        public static IServiceCollection AddCmpIntegration(this IServiceCollection services, Action<CmpClientOptions> configure)
        {
            services.Configure(configure);
            services.AddHttpClient();
            services.AddSingleton<ICmpOptionsFactory, DefaultCmpOptionsFactory>();
            services.AddSingleton<ICmpClient, CmpClient>();
            services.AddSingleton<ICmpTasksService, CmpTasksService>();
            services.AddSingleton<TasksService>();
            services.AddSingleton<ICmpPreviewUrlResolver, CmpPreviewUrlResolver>();
            services.AddSingleton<ICmpPreviewDebouncer, CmpPreviewDebouncer>();
            services.AddSingleton<IEventListener, CmpCheckedInPreviewListener>();
            services.AddSingleton<IProjectPublishPreProcessor, CmpAssetRemapPublishPreProcessor>();
            services.AddSingleton<IProjectPublishPostProcessor, CmpPublishMetadataPostProcessor>();
            services.Intercept<IStatusTransition>((_, inner) =>
            {
                // Matching is by runtime type name rather than by type, so any class with exactly
                // this name is wrapped. Each of the two interceptors handles one name.
                if (inner.GetType().Name != "PublishTransition")
                {
                    return inner;
                }
                return new CmpPublishTransitionDecorator(inner);
            });
            services.Intercept<IStatusTransition>((_, inner) =>
            {
                if (inner.GetType().Name != "ScheduleForPublishTransition")
                {
                    return inner;
                }
                return new CmpPublishTransitionDecorator(inner);
            });
            return services;
        }
    }
}
