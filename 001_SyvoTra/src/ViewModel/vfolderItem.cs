namespace SyvoTra.ViewModel
{
    /// <summary>
    /// One folder the folder picker has visited, in the order of visiting: the path item it was
    /// loaded from, its path and its place in the list. The picker shows no icon for it, so the
    /// icon number is not kept.
    /// </summary>
    public class vfolderItem
    {
        public pathItem pi { get; set; }
        public string Path { get; set; }
        public int Index { get; set; }

        public vfolderItem(pathItem pi, string path, int index, int icon)
        {
            this.pi = pi;
            this.Path = path;
            this.Index = index;
        }
    }
}
