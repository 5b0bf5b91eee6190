/*
 * Holds the connection state for one FCInfo entry: when LAN and P2P were last checked, token
 * times, a process handle and its launch time, retry and error counters, status flags and a base
 * port. The constructor sets the starting values and copies two remote camera ports from the
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using CommonClass;

namespace SyvoTra.Module.ConnectionMgr
{
    public class ConnTbl
    {
        public FCInfo fc;

        public DateTime? p2p_checked_time;
        public DateTime? lan_checked_time;

        public DateTime? token_time;
        public DateTime? zendafen_token_time;
        public DateTime? filecruiser_token_time;

        public int pid;
        public bool is_lan_mode;
        public Process ps;
        public int error_cnt;
        public bool is_p2p_ok;
        public bool is_lan_ok;
        public bool is_p2p_cb;
        public bool p2p_process_auto_restart;
        /// <summary>
        /// Created at declaration so the constructor can add the two ports straight away.
        /// </summary>
        public List<int> ipRemoteCamPort = new List<int>();

        public DateTime? process_launch_time;
        public bool is_process_cb;
        public int p2p_process_retry;
        public int p2p_fail_retry;

        public bool [] check_point;
        public int baseport;

        /// <summary>
        /// Needs a non-null info whose tutk.ipcamRemotePort has at least two items, or the port
        /// copy throws. Token and launch times stay null.
        /// </summary>
        public ConnTbl(FCInfo info,int bport)
        {
            fc = info;

            lan_checked_time = null;
            p2p_checked_time = null;

            is_lan_mode = false;

            is_p2p_ok = false;
            is_lan_ok = false;

            is_p2p_cb = false;

            ps = null;

            error_cnt = 0;

            p2p_fail_retry = 0;
            p2p_process_retry = 0;
            // Three flags, all false at start.
            check_point = new bool[3];
            baseport = bport;

            ipRemoteCamPort.Add(fc.tutk.ipcamRemotePort[0]);
            ipRemoteCamPort.Add(fc.tutk.ipcamRemotePort[1]);
        }
    }
}
