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
