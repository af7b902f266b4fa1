// Stand-in for the VLC player of the Vlc.DotNet libraries: a plain player that decodes nothing.
// It keeps the file it is given and its state, and raises the events that the window listens to;
// having read no media, it reports a length, duration and frame rate of 0.
using System;
using System.IO;
using System.Windows.Forms.Integration;
using Vlc.DotNet.Core.Interops.Signatures;

namespace Vlc.DotNet.Core.Interops.Signatures
{
    public enum MediaStates
    {
        NothingSpecial,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Ended,
        Error
    }
}

namespace Vlc.DotNet.Core
{
    public class VlcMediaPlayerPlayingEventArgs : EventArgs
    {
    }

    public class VlcMediaPlayerPositionChangedEventArgs : EventArgs
    {
        public float NewPosition { get; set; }
    }

    public class VlcMediaPlayerVideoOutChangedEventArgs : EventArgs
    {
    }

    public class VlcMedia
    {
        public TimeSpan Duration => TimeSpan.Zero;
    }

    public class VlcMediaPlayer : IDisposable
    {
        private VlcMedia media;

        public MediaStates State { get; set; } = MediaStates.NothingSpecial;
        public long Length => 0;
        public float FramesPerSecond => 0;
        public event EventHandler<VlcMediaPlayerPlayingEventArgs> Playing;

        public void SetMedia(FileInfo file)
        {
            media = new VlcMedia();
        }

        public VlcMedia GetMedia() => media;

        public void Play()
        {
            State = MediaStates.Playing;
            Playing?.Invoke(this, new VlcMediaPlayerPlayingEventArgs());
        }

        // Leaves the sizes as they are; 0 means the call succeeded.
        public int GetVideoSize(uint num, ref uint px, ref uint py) => 0;

        public void Dispose()
        {
            State = MediaStates.Stopped;
        }
    }
}

namespace Vlc.DotNet.Forms
{
    public class VlcControl : System.Windows.Forms.Control
    {
        private float position;

        public DirectoryInfo VlcLibDirectory { get; set; }
        public string[] VlcMediaplayerOptions { get; set; }
        public int Spu { get; set; }
        public Core.VlcMediaPlayer myVlcMediaPlayer { get; private set; }
        public MediaStates State => myVlcMediaPlayer.State;
        public event EventHandler<Core.VlcMediaPlayerPositionChangedEventArgs> PositionChanged;
        public event EventHandler<Core.VlcMediaPlayerVideoOutChangedEventArgs> VideoOutChanged;

        public float Position
        {
            get { return position; }
            set
            {
                position = value;
                PositionChanged?.Invoke(this, new Core.VlcMediaPlayerPositionChangedEventArgs { NewPosition = value });
            }
        }

        public void EndInit()
        {
            myVlcMediaPlayer = new Core.VlcMediaPlayer();
        }

        public void SetMedia(FileInfo file) => myVlcMediaPlayer.SetMedia(file);

        public void Play()
        {
            myVlcMediaPlayer.Play();
            VideoOutChanged?.Invoke(this, new Core.VlcMediaPlayerVideoOutChangedEventArgs());
        }

        public void Pause()
        {
            myVlcMediaPlayer.State = MediaStates.Paused;
        }
    }
}

namespace Vlc.DotNet.Wpf
{
    // Hosts the Forms player in a WPF window.
    public class VlcControl : WindowsFormsHost
    {
        public VlcControl()
        {
            Child = MediaPlayer;
        }

        public Forms.VlcControl MediaPlayer { get; } = new Forms.VlcControl();
    }
}
