/*
 * Declares an asynchronous video-file picker that returns a string, and a player controller
 * exposing a settable status and duration.
 */
using System.Threading.Tasks;

namespace FormsVideoLibrary
{
    public interface IVideoPicker
    {
        Task<string> GetVideoFileAsync();
    }

    public interface IVideoPlayerController
    {
        VideoStatus Status { get; set; }
        System.TimeSpan Duration { get; set; }
    }

    public enum VideoStatus
    {
        NotReady,
        Playing,
        Paused
    }
}
