using System;
using System.Collections.Generic;
using CommonClass;

namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Builds https://{hostname}:{zendafenPort}/segment/segment/... for one server, each appended
    /// segment escaped on its own.
    /// </summary>
    public class DirectoryLinkGenerator
    {
        private FCInfo server;
        private List<string> segments = new List<string>();

        public DirectoryLinkGenerator(FCInfo server)
        {
            this.server = server;
        }

        public void append(string segment)
        {
            segments.Add(segment);
        }

        public Uri build()
        {
            string url = string.Format("https://{0}:{1}", server.hostname, server.zendafenPort);
            foreach (string segment in segments)
            {
                url += "/" + Uri.EscapeDataString(segment);
            }
            return new Uri(url);
        }
    }
}
