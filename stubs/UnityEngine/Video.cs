// Stand-in for Unity's video player (UnityEngine.Video): the player keeps its settings; nothing is
// decoded or shown. Playing runs the clip's length in frame time (a blank placeholder clip is zero
// long), then raises loopPointReached and stops, as the end of a clip does.
namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoClip : Object
    {
        public double length { get; set; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        public VideoSource source { get; set; }
        public bool playOnAwake { get; set; } = true;
        public VideoRenderMode renderMode { get; set; }
        public Camera targetCamera { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool skipOnDrop { get; set; }
        public float targetCameraAlpha { get; set; } = 1f;
        public VideoClip clip { get; set; }
        public double time { get; set; }
        private bool _playing;
        private int _run;

        public void Prepare() { }

        public void Play()
        {
            if (_playing || clip == null) return;
            _playing = true;
            var run = ++_run;
            EngineLoop.AddPerFrame(() =>
            {
                if (!_playing || run != _run) return false;
                time += Time.deltaTime;
                if (clip == null || time < clip.length) return true;
                _playing = false;
                loopPointReached?.Invoke(this);
                return false;
            });
        }

        public void Stop()
        {
            _playing = false;
            time = 0;
        }
    }
}
