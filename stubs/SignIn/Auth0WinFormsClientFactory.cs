// Stand-in for the sign-in client (Sage.CloudID.OAuthClient.WinForms): makes the stand-in client; opens no window.
// domain, clientId and scope are accepted and ignored.
using Auth0.OidcClient;

namespace Sage.CloudID.OAuthClient.WinForms
{
    public class Auth0WinFormsClientFactory
    {
        private readonly SignInWebBrowser _browser;

        public Auth0WinFormsClientFactory(string domain, string clientId, string scope, SignInWebBrowser browser) { _browser = browser; }

        public IAuth0Client CreateClientInstance() { return new StandInAuth0Client(_browser == null ? "Sign in" : _browser.Title); }
    }
}
