namespace SyvoTra.Module.Languages
{
    /// <summary>
    /// The program's texts by their resource key (the keys of Properties.Resources); a key with
    /// no text gives the key itself.
    /// </summary>
    public class Language
    {
        public static readonly Language ins = new Language();

        private Language()
        {
        }

        public string this[string key]
        {
            get { return Properties.Resources.ResourceManager.GetString(key) ?? key; }
        }
    }
}
