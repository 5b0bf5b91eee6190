// Stand-in for CefSharp.Wpf.ChromiumWebBrowser (CefSharp is not served by any registry): a plain
// WPF control that keeps the address, request handler and script objects it is given and shows
// no page.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IDisposable
    {
        private readonly Dictionary<string, object> jsObjects = new Dictionary<string, object>();

        public string Address { get; set; }

        public IRequestHandler RequestHandler { get; set; }

        public void RegisterJsObject(string name, object objectToBind)
        {
            jsObjects[name] = objectToBind;
        }

        public void Dispose()
        {
            jsObjects.Clear();
        }
    }
}
