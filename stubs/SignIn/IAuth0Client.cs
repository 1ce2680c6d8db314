// Stand-in for the sign-in client (Auth0.OidcClient): the client interface the caller uses.
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient
{
    public interface IAuth0Client
    {
        Task<LoginResult> LoginAsync(object extraParameters = null, CancellationToken cancellationToken = default(CancellationToken));
        Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default(CancellationToken));
    }
}
