/*
 * Base class for components that play a preview clip on the main camera's near plane and fade it
 * out when it ends. Awake adds a VideoPlayer, configures it, picks a clip by screen width and
 * prepares it. Play restarts the clip from the beginning. At the loop point, FadeOut tweens the
 * camera alpha to zero, stops the player and calls OnEnd.
 */
using UnityEngine;
using UnityEngine.Video;

public abstract class VideoPreview : MonoBehaviour
{
    protected VideoPlayer _videoPlayer;

    protected abstract (int resolution, string videoPath)[] VideosByResolution { get; }

    #region UNITY

    void Awake() => InstallVideoPlayer();

    #endregion

    #region PUBLIC

    public void Prepare()
    {
        _videoPlayer.enabled = true;
        _videoPlayer.time = 0f;
        _videoPlayer.targetCameraAlpha = 1;
        _videoPlayer.Prepare();
    }

    public virtual void Play()
    {
        _videoPlayer.time = 0f;
        _videoPlayer.targetCameraAlpha = 1;
        _videoPlayer.Play();
    }

    #endregion

    #region PRIVATE

    private VideoPlayer InstallVideoPlayer()
    {
        _videoPlayer = gameObject.AddComponent<VideoPlayer>();

        _videoPlayer.source = VideoSource.VideoClip;
        _videoPlayer.playOnAwake = false;
        _videoPlayer.renderMode = VideoRenderMode.CameraNearPlane;
        _videoPlayer.targetCamera = Camera.main;
        _videoPlayer.aspectRatio = VideoAspectRatio.FitOutside;
        _videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
        _videoPlayer.skipOnDrop = false;

        _videoPlayer.loopPointReached += FadeOut;

        // Takes the first entry whose resolution is not above the screen width, so list order
        // decides the pick. With 1920 listed before 1280 and a 1600-wide screen, the 1280 clip is
        // used.
        foreach (var (resolution, videoPath) in VideosByResolution)
        {
            if (Screen.width < resolution)
            {
                continue;
            }

            _videoPlayer.clip = Resources.Load<VideoClip>(videoPath);
            break;
        }

        // If no entry fits, or the chosen load returned nothing, the last entry is used.
        if (_videoPlayer.clip == null)
        {
            _videoPlayer.clip = Resources.Load<VideoClip>(VideosByResolution[^1].videoPath);
        }

        Prepare();

        return _videoPlayer;
    }

    protected virtual void FadeOut(VideoPlayer videoPlayer)
    {
        PrimeTween.Tween.Custom(videoPlayer.targetCameraAlpha, 0f, 0.4f, value =>
            videoPlayer.targetCameraAlpha = value).OnComplete(videoPlayer, a =>
        {
            a.enabled = false;
            a.Stop();
            a.time = 0f;

            OnEnd();
        });
    }

    protected virtual void OnEnd()
    {
    }

    #endregion
}
