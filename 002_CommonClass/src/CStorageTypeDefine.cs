namespace CommonClass
{
    public class CStorageTypeDefine
    {
        /// <summary>
        /// Values of FCInfo.modelID.
        /// </summary>
        public static class SERVICE
        {
            public const int Cloud = 2;
        }
    }
}
