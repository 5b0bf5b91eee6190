/*
 * Declares an empty class with no members in this namespace.
 */
namespace SyvoTra.Module.ConnectionMgr
{
    public class Const
    {

    }
}
