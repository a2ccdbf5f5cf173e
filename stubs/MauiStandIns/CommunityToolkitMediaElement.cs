// Stands in for CommunityToolkit.Maui.MediaElement (inline video playback), which is not served
// here: the types and members the app calls. Nothing is decoded or played.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Registers nothing here, where the toolkit adds the MediaElement handler.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkitMediaElement(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum MediaElementState
    {
        None,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Failed,
    }

    public sealed class MediaStateChangedEventArgs : EventArgs
    {
        public MediaStateChangedEventArgs(MediaElementState previousState, MediaElementState newState)
        {
            PreviousState = previousState;
            NewState = newState;
        }

        public MediaElementState PreviousState { get; }
        public MediaElementState NewState { get; }
    }

    public sealed class MediaFailedEventArgs : EventArgs
    {
        public MediaFailedEventArgs(string errorMessage) => ErrorMessage = errorMessage;

        public string ErrorMessage { get; }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class MediaSource
    {
        private MediaSource(Uri uri) => Uri = uri;

        public Uri Uri { get; }

        public static MediaSource FromUri(string uri) => new(new Uri(uri));
        public static MediaSource FromUri(Uri uri) => new(uri);
    }

    public class MediaElement : View
    {
        public bool ShouldAutoPlay { get; set; }
        public bool ShouldShowPlaybackControls { get; set; }
        public Aspect Aspect { get; set; }
        public MediaSource? Source { get; set; }
        public MediaElementState CurrentState { get; private set; }

        public event EventHandler<MediaStateChangedEventArgs>? StateChanged;
        public event EventHandler<MediaFailedEventArgs>? MediaFailed;

        /// <summary>
        /// Setting Source opens nothing here, so CurrentState stays None until Stop, StateChanged
        /// comes only from Stop, and MediaFailed is never raised.
        /// </summary>
        public void Stop()
        {
            var previous = CurrentState;
            CurrentState = MediaElementState.Stopped;
            if (previous != CurrentState) StateChanged?.Invoke(this, new MediaStateChangedEventArgs(previous, CurrentState));
        }
    }
}
