// Stand-in for Vlc.DotNet.Forms.VlcControl, the player object behind Vlc.DotNet.Wpf.VlcControl
// (Vlc.DotNet is not served by any registry). Only the members SyvoTra calls. It plays nothing:
// its members keep the state they are given (library folder, media, playing, time, rate, volume), and its events
// are never raised.
using System;
using System.IO;
using Vlc.DotNet.Core;

namespace Vlc.DotNet.Forms
{
    public class VlcLibDirectoryNeededEventArgs : EventArgs
    {
        public DirectoryInfo VlcLibDirectory { get; set; }
    }

    public class VlcControl
    {
        private VlcMedia media;
        private DirectoryInfo vlcLibDirectory;

        public VlcControl()
        {
            Audio = new VlcAudio();
            Rate = 1;
        }

        public event EventHandler<VlcLibDirectoryNeededEventArgs> VlcLibDirectoryNeeded;
        public event EventHandler<VlcMediaPlayerBackwardEventArgs> Backward;
        public event EventHandler<VlcMediaPlayerBufferingEventArgs> Buffering;
        public event EventHandler<VlcMediaPlayerEncounteredErrorEventArgs> EncounteredError;
        public event EventHandler<VlcMediaPlayerEndReachedEventArgs> EndReached;
        public event EventHandler<VlcMediaPlayerForwardEventArgs> Forward;
        public event EventHandler<VlcMediaPlayerLengthChangedEventArgs> LengthChanged;
        public event EventHandler<VlcMediaPlayerMediaChangedEventArgs> MediaChanged;
        public event EventHandler<VlcMediaPlayerOpeningEventArgs> Opening;
        public event EventHandler<VlcMediaPlayerPausableChangedEventArgs> PausableChanged;
        public event EventHandler<VlcMediaPlayerPausedEventArgs> Paused;
        public event EventHandler<VlcMediaPlayerPlayingEventArgs> Playing;
        public event EventHandler<VlcMediaPlayerPositionChangedEventArgs> PositionChanged;
        public event EventHandler<VlcMediaPlayerScrambledChangedEventArgs> ScrambledChanged;
        public event EventHandler<VlcMediaPlayerSeekableChangedEventArgs> SeekableChanged;
        public event EventHandler<VlcMediaPlayerSnapshotTakenEventArgs> SnapshotTaken;
        public event EventHandler<VlcMediaPlayerStoppedEventArgs> Stopped;
        public event EventHandler<VlcMediaPlayerTimeChangedEventArgs> TimeChanged;
        public event EventHandler<VlcMediaPlayerTitleChangedEventArgs> TitleChanged;
        public event EventHandler<VlcMediaPlayerVideoOutChangedEventArgs> VideoOutChanged;

        public VlcAudio Audio { get; private set; }

        public bool IsPlaying { get; private set; }

        public long Time { get; set; }

        public float Rate { get; set; }

        /// <summary>
        /// Asks the page for the folder of the native player, as the control does once it is set up.
        /// </summary>
        public void EndInit()
        {
            VlcLibDirectoryNeededEventArgs e = new VlcLibDirectoryNeededEventArgs();
            if (VlcLibDirectoryNeeded != null)
            {
                VlcLibDirectoryNeeded(this, e);
            }
            vlcLibDirectory = e.VlcLibDirectory;
        }

        public VlcMedia GetCurrentMedia()
        {
            return media;
        }

        public void SetMedia(string mrl, params string[] options)
        {
            media = new VlcMedia(mrl);
            Time = 0;
        }

        public void Play()
        {
            IsPlaying = media != null;
        }

        public void Play(Uri uri, params string[] options)
        {
            SetMedia(uri.ToString(), options);
            Play();
        }

        public void Pause()
        {
            IsPlaying = false;
        }

        public void Stop()
        {
            IsPlaying = false;
            Time = 0;
        }
    }
}
