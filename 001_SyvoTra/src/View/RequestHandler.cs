using System;
using CefSharp;
using SyvoTra.ViewModel.Preferences;

namespace SyvoTra.View
{
    /// <summary>
    /// Watches the addresses the public cloud sign-in browser goes to. The provider's redirect back
    /// carries the authorisation code in its query ("code=..."), or "error=..." when the user
    /// refused; the code, or "denied", goes to the account page's view model, which binds the
    /// account, and the redirect itself is not loaded. Without a view model the browser just goes
    /// on.
    /// </summary>
    public class RequestHandler : IRequestHandler
    {
        public publicCloudAccountPageViewModel vm;

        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            if (vm == null || request == null || request.Url == null)
            {
                return false;
            }
            int query = request.Url.IndexOf('?');
            if (query < 0)
            {
                return false;
            }
            foreach (string pair in request.Url.Substring(query + 1).Split('&'))
            {
                string[] kv = pair.Split(new char[] { '=' }, 2);
                if (kv[0] == "code" && kv.Length == 2)
                {
                    vm.bindAccount(Uri.UnescapeDataString(kv[1]));
                    return true;
                }
                if (kv[0] == "error")
                {
                    vm.bindAccount("denied");
                    return true;
                }
            }
            return false;
        }
    }
}
