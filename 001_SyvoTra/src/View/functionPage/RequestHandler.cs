using CefSharp;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The request handler of the places page's browser. The map page is a local file that loads
    /// only the files written beside it, so every request goes as the browser would send it.
    /// </summary>
    public class RequestHandler : IRequestHandler
    {
        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return false;
        }
    }
}
