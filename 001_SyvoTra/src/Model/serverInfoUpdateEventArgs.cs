/*
 * Carries the server id and the kind of server info, quota or firmware, that an update event
 * reports; both are set once in the constructor and are read-only afterwards.
 */
using System;

namespace SyvoTra.Model
{
    public class serverInfoUpdateEventArgs : EventArgs
    {
        public enum ServerInfoType
        {
            Unknown = -1,
            Quota = 0,
            Firmware = 1
        }

        private string _serverId;
        /// <summary>
        /// The Unknown initializer is always overwritten, since the only constructor assigns the
        /// type.
        /// </summary>
        private ServerInfoType _type = ServerInfoType.Unknown;

        public serverInfoUpdateEventArgs(ServerInfoType type, string srvId)
        {
            _type = type;
            _serverId = srvId;
        }

        public string ServerId
        {
            get { return _serverId; }
        }

        public ServerInfoType InfoType
        {
            get { return _type; }
        }
    }
}
