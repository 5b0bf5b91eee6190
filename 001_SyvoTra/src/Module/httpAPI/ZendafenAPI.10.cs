using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonClass;
using System.Windows;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {
    }
}
