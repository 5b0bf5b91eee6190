// Stand-in for the Vlc.DotNet.Core types SyvoTra names (Vlc.DotNet is not served by any registry):
// the media and audio objects of the player and its event arguments, with only the members SyvoTra
// reads.
using System;

namespace Vlc.DotNet.Core
{
    public class VlcMedia
    {
        public VlcMedia(string mrl)
        {
            Mrl = mrl;
        }

        public string Mrl { get; private set; }
    }

    public class VlcAudio
    {
        public int Volume { get; set; }
    }

    public class VlcMediaPlayerBackwardEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerEncounteredErrorEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerEndReachedEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerForwardEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerMediaChangedEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerOpeningEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerPausableChangedEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerPausedEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerPlayingEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerStoppedEventArgs : EventArgs
    {
    }


    public class VlcMediaPlayerBufferingEventArgs : EventArgs
    {
        public float NewCache { get; set; }
    }

    public class VlcMediaPlayerLengthChangedEventArgs : EventArgs
    {
        public long NewLength { get; set; }
    }

    public class VlcMediaPlayerPositionChangedEventArgs : EventArgs
    {
        public float NewPosition { get; set; }
    }

    public class VlcMediaPlayerScrambledChangedEventArgs : EventArgs
    {
        public int NewScrambled { get; set; }
    }

    public class VlcMediaPlayerSeekableChangedEventArgs : EventArgs
    {
        public int NewSeekable { get; set; }
    }

    public class VlcMediaPlayerSnapshotTakenEventArgs : EventArgs
    {
        public string FileName { get; set; }
    }

    public class VlcMediaPlayerTimeChangedEventArgs : EventArgs
    {
        public long NewTime { get; set; }
    }

    public class VlcMediaPlayerTitleChangedEventArgs : EventArgs
    {
        public int NewTitle { get; set; }
    }

    public class VlcMediaPlayerVideoOutChangedEventArgs : EventArgs
    {
        public int NewCount { get; set; }
    }
}
