namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// One entry of the trash list. DeletedTime is in milliseconds.
    /// </summary>
    public class trashFileItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public bool IsDir { get; set; }
        public long DeletedTime { get; set; }
        public long FileBytes { get; set; }

        /// <summary>
        /// The texts of the trash list's columns, which trashItemComparer names as its sort keys.
        /// </summary>
        public string DeletedTimeStr
        {
            get { return CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(DeletedTime.ToString()).ToString("yyyy/MM/dd, HH:mm:ss"); }
        }
        public string FileSizeStr
        {
            get { return SyvoTra.Helpers.Utilities.convertByteUnit(FileBytes); }
        }

        public trashFileItem()
        {
            ID = "";
            Name = "";
            IsDir = false;
            DeletedTime = 0;
            FileBytes = 0;
        }
    }
}
