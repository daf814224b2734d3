/*
 * Registers the integration. It binds CmpClientOptions through the caller's delegate and wraps the
 * publish and schedule-for-publish status transitions in CmpPublishTransitionDecorator; all other
 * transitions are returned unwrapped.
 */
using EPiServer.Cms.CmpIntegration;
using EPiServer.Cms.CmpIntegration.CmpClient;
using EPiServer.Cms.Shell.UI.Rest.StatusTransition;
using EPiServer.ServiceLocation;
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
