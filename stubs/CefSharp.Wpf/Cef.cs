// Stand-in for CefSharp.Cef, CefSharp.CefSettings and the CefSharp interfaces SyvoTra names
// (CefSharp is not served by any registry). Only the members SyvoTra calls; there is no browser
// process to start, so they do nothing.
namespace CefSharp
{
    public class CefSettings
    {
        public string LocalesDirPath { get; set; }

        public string BrowserSubprocessPath { get; set; }
    }

    public interface IBrowserProcessHandler
    {
    }

    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
    }

    public interface IRequest
    {
        string Url { get; }
    }

    /// <summary>
    /// SyvoTra's sign-in page implements OnBeforeBrowse to catch the sign-in's redirect; the
    /// browser asks it before each navigation (true cancels it).
    /// </summary>
    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
    }

    public interface IDeleteCookiesCallback
    {
    }

    public interface ICookieManager
    {
        bool DeleteCookies(string url, string name, IDeleteCookiesCallback callback);
    }

    public static class Cef
    {
        private class CookieManager : ICookieManager
        {
            public bool DeleteCookies(string url, string name, IDeleteCookiesCallback callback)
            {
                return true;
            }
        }

        private static readonly ICookieManager cookieManager = new CookieManager();

        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            return true;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return cookieManager;
        }
    }
}
