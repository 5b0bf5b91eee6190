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
    /// The browser's callbacks (SyvoTra's public cloud sign-in handles OnBeforeBrowse, with the
    /// types above); this browser shows no page, so it calls none of them.
    /// </summary>
    public interface IRequestHandler
    {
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
