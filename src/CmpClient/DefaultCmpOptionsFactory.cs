/*
 * Turns the single configured CmpClientOptions into a list of option sets. The list is empty when
 * the client id or the secret is missing, and otherwise holds that one instance.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.CmpIntegration.CmpClient
{
    internal class DefaultCmpOptionsFactory : ICmpOptionsFactory
    {
        private readonly IOptions<CmpClientOptions> _cmpOptions;

        public DefaultCmpOptionsFactory(IOptions<CmpClientOptions> cmpOptions)
        {
            _cmpOptions = cmpOptions;
        }
        public Task<IList<CmpClientOptions>> CreateAsync(CancellationToken cancellationToken = default)
        {
            // Only the two credentials decide here; UserId and the endpoints are not checked.
            if (string.IsNullOrEmpty(_cmpOptions.Value.ClientId) ||
                string.IsNullOrEmpty(_cmpOptions.Value.ClientSecret))
            {
                return Task.FromResult<IList<CmpClientOptions>>([]);
            }

            return Task.FromResult<IList<CmpClientOptions>>([_cmpOptions.Value]);
        }
    }
}
