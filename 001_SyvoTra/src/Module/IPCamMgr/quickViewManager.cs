namespace SyvoTra.Module.IPCamMgr
{
    /// <summary>
    /// Holds nothing yet: zendafenAPI.8.cs imports its static members, and no file uses any.
    /// </summary>
    public class quickViewManager
    {
    }
}
