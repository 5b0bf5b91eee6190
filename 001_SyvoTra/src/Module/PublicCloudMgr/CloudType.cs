/*
 * Cloud storage providers; values run 0 to 3 in declaration order.
 */
namespace SyvoTra.Module.PublicCloudMgr
{
    public enum CloudType
    {
        GoogleDrive = 0,
        DropBox,
        AmazonS3,
        OneDrive
    }
}
