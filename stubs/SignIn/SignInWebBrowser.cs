// Stand-in for the sign-in client (Sage.CloudID.OAuthClient): holds the sign-in window's title and size.
namespace Sage.CloudID.OAuthClient
{
    public class SignInWebBrowser
    {
        public SignInWebBrowser(string title, int width, int height) { Title = title; Width = width; Height = height; }

        public string Title { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
