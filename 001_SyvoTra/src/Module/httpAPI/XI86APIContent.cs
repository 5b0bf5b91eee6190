namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Values of the status header (httpBaseRequest.HEADER_STATUS).
    /// </summary>
    public class XI86APIContent
    {
        public static readonly string X_STATUS_OK = "OK";
    }
}
