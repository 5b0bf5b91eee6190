using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.Module.MusicMgr
{
    /// <summary>
    /// Plays a music file of the active box, streamed from the box's HTTP port, and the music
    /// files after it in the list it was chosen from.
    /// </summary>
    public class MusicMgr
    {
        private static MusicMgr _instance = null;
        private static object _lock = new object();

        public static MusicMgr instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new MusicMgr();
                    return _instance;
                }
            }
        }

        private MediaPlayer player;
        private List<string> playList = new List<string>();
        private int playIndex = -1;
        private bool seeking = false;

        private MusicMgr()
        {
        }

        /// <summary>
        /// Raised on the UI thread when a track has opened and plays, with its length in seconds.
        /// </summary>
        public event Action<double> trackOpenedHandler;

        /// <summary>
        /// Plays path, then the other music files of items that follow it.
        /// </summary>
        public void play(string path, IEnumerable<FileItem> items)
        {
            playList = items == null ? new List<string>() : items.Where(i => i.IsMusic).Select(i => i.FullPath).ToList();
            playIndex = playList.IndexOf(path);
            if (playIndex < 0)
            {
                playList.Insert(0, path);
                playIndex = 0;
            }
            playCurrent();
        }

        public void stop()
        {
            playIndex = -1;
            if (player != null)
                player.Dispatcher.BeginInvoke((Action)(() => player.Close()));
        }

        public void seekStart()
        {
            seeking = true;
            if (player != null)
                player.Pause();
        }

        /// <summary>
        /// Goes to the position the seek bar was dropped at, in seconds.
        /// </summary>
        public void seekEnd(double position)
        {
            seeking = false;
            if (player == null)
                return;
            player.Position = TimeSpan.FromSeconds(position);
            player.Play();
        }

        /// <summary>
        /// Asks the box for the stream link of the current file and plays it on the UI thread.
        /// </summary>
        private void playCurrent()
        {
            FCInfo info = serverInfoManager.instance.ActiveServer;
            if (info == null || playIndex < 0 || playIndex >= playList.Count)
                return;
            info = info.shallowCopy();
            int index = playIndex;
            ZendafenAPI.streaming(playList[index], info, true, (jObj, headers, wcHeaders) =>
            {
                string link = jObj == null ? "" : jObj.GetValue<string>("link", "");
                if (link == "" || index != playIndex)
                    return;
                Uri url = new Uri("http://" + info.hostname + ":" + info.httpPort + link);
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (player == null)
                    {
                        player = new MediaPlayer();
                        player.MediaEnded += (s, e) =>
                        {
                            playIndex++;
                            playCurrent();
                        };
                        player.MediaOpened += (s, e) =>
                        {
                            if (trackOpenedHandler != null)
                                trackOpenedHandler(player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0);
                        };
                    }
                    player.Open(url);
                    if (!seeking)
                        player.Play();
                }));
            });
        }
    }
}
