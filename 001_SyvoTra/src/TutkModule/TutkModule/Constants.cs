/*
 * Shared constants: a tunnel disconnection error code and port numbers for several services, all
 * as compile-time values.
 */
using System.Timers;

namespace SyvoTra.TutkModule.TutkModule
{
    static class Constants
    {
        public const int TUNNEL_ER_DISCONNECTED = -30006;

        public const uint ZENDAFEN_PORT = 889;

        public const uint FILE_CRUISER_PORT = 443;

        public const uint HTTP_PORT = 80;

        public const uint WEBDAV_PORT = 8080;
    }
}
