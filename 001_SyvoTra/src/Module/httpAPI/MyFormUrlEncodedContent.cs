using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// A form body like FormUrlEncodedContent, without its limit on the length of one value, for
    /// the USB calls that send many joined paths in one field.
    /// </summary>
    public class MyFormUrlEncodedContent : ByteArrayContent
    {
        public MyFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
            : base(getContentByteArray(nameValueCollection))
        {
            Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        }

        private static byte[] getContentByteArray(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in nameValueCollection)
            {
                if (builder.Length > 0)
                {
                    builder.Append('&');
                }
                // WebUtility.UrlEncode writes a space as '+', as a form body expects.
                builder.Append(WebUtility.UrlEncode(pair.Key ?? ""));
                builder.Append('=');
                builder.Append(WebUtility.UrlEncode(pair.Value ?? ""));
            }
            return Encoding.ASCII.GetBytes(builder.ToString());
        }
    }
}
