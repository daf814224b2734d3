/*
 * Declares the source of connection option sets; the default one yields zero or one.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.CmpIntegration.CmpClient
{
    internal interface ICmpOptionsFactory
    {
        Task<IList<CmpClientOptions>> CreateAsync(CancellationToken cancellationToken = default);
    }
}
