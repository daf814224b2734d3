/*
 * Declares the HTTP client for the platform's API: sending or posting to a relative URI with
 * optional extra data and returning a T, optionally with explicit options and cancellation.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.CmpIntegration.CmpClient
{
    internal interface ICmpClient
    {
        Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object? extraData);

        Task<T> SendAsync<T>(CmpClientOptions cmpClientOptions, string relativeUri, HttpMethod method, object? extraData, CancellationToken cancellationToken = default);

        Task<T> PostAsync<T>(string relativeUri, object? extraData);
    }
}
