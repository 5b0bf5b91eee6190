namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// A folder the path selector has opened, in the order opened (Index): the trail its path
    /// buttons go back along.
    /// </summary>
    public class vfolderItem
    {
        public pathItem pi { get; set; }
        public string Path { get; set; }
        public int Index { get; set; }
        public int Icon { get; set; }

        public vfolderItem(pathItem pi, string path, int index, int icon)
        {
            this.pi = pi;
            this.Path = path;
            this.Index = index;
            this.Icon = icon;
        }
    }
}
