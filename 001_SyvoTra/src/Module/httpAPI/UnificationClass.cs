namespace SyvoTra.Module.httpAPI
{
    public class UnificationClass
    {
        /// <summary>
        /// Device models as FCInfo.modelID carries them: 1 is the FileCruiser box, 2 the box whose
        /// files all go through the file-based (fbfileop) calls.
        /// </summary>
        public enum model
        {
            gen1 = 1,
            vCluster = 2
        }
    }
}
