// Stand-in for the sign-in client: a local form asks for e-mail and name and answers made-up tokens.
using System;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient
{
    internal class StandInAuth0Client : IAuth0Client
    {
        private readonly string _title;
        public StandInAuth0Client(string title) { _title = title; }

        // The window runs on its own STA thread and message loop; the task ends when it closes.
        public Task<LoginResult> LoginAsync(object extraParameters = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var tcs = new TaskCompletionSource<LoginResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new SignInForm(_title))
                    using (cancellationToken.Register(form.CloseSoon))
                    {
                        if (!cancellationToken.IsCancellationRequested) System.Windows.Forms.Application.Run(form);
                        tcs.TrySetResult(form.Email == null ? new LoginResult("UserCancel", "The user closed the sign-in window.")
                            : new StandInLoginResult(MakeUser(form.Email, form.GivenName, form.FamilyName)));
                    }
                }
                catch (Exception e) { tcs.TrySetException(e); }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }

        public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Any refresh token that is not empty gets fresh random tokens, with no call to a
            // server. An unknown or revoked refresh token is therefore never refused, unlike the
            // Auth0 client, which exchanges the refresh token at the sign-in server.
            return Task.FromResult(string.IsNullOrEmpty(refreshToken)
                ? new RefreshTokenResult { Error = "invalid_grant", ErrorDescription = "No refresh token given." }
                : new StandInRefreshTokenResult());
        }

        private static ClaimsPrincipal MakeUser(string email, string givenName, string familyName)
        {
            string id;
            using (var md5 = MD5.Create()) id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).ToString("D");
            return new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim("https://sage.com/sci/identity_ids", "SageID|" + id),
                new Claim("given_name", givenName), new Claim("family_name", familyName), new Claim("email", email),
            }, "StandIn"));
        }

        internal static string NewToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); // URL-safe
        }
    }

    // The package's setters are internal, so these subclasses answer the values through its virtual getters.
    internal class StandInLoginResult : LoginResult
    {
        private readonly ClaimsPrincipal _user;
        private readonly string _access = StandInAuth0Client.NewToken(), _refresh = StandInAuth0Client.NewToken();
        private readonly DateTimeOffset _expires = DateTimeOffset.Now.AddHours(1);
        public StandInLoginResult(ClaimsPrincipal user) { _user = user; }
        public override ClaimsPrincipal User { get { return _user; } }
        public override string AccessToken { get { return _access; } }
        public override string RefreshToken { get { return _refresh; } }
        public override DateTimeOffset AccessTokenExpiration { get { return _expires; } }
    }

    internal class StandInRefreshTokenResult : RefreshTokenResult
    {
        private readonly string _access = StandInAuth0Client.NewToken(), _refresh = StandInAuth0Client.NewToken();
        private readonly DateTimeOffset _expires = DateTimeOffset.Now.AddHours(1);
        public override string AccessToken { get { return _access; } }
        public override string RefreshToken { get { return _refresh; } }
        public override DateTimeOffset AccessTokenExpiration { get { return _expires; } }
        /// <summary>
        /// This is a fixed 3600, whereas a real refresh result carries the lifetime that the server
        /// answered.
        /// </summary>
        public override int ExpiresIn { get { return 3600; } }
    }
}
