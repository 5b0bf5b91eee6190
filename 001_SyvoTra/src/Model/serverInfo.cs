/*
 * Declares serverInfo, an empty model with only a parameterless constructor.
 */
namespace SyvoTra.Model
{
    public class serverInfo
    {
        public serverInfo() { }
    }
}
