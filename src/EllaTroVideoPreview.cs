/*
 * Plays a preview video with the sidebar pushed off screen, then slides the sidebar back in over
 * half a second when the video ends.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine.UIElements;

public class EllaTroVideoPreview : VideoPreview
{
    /// <summary>
    /// Each entry pairs a resolution threshold with a video name, listed from highest to lowest.
    /// </summary>
    protected override (int, string)[] VideosByResolution
    {
        get
        {
            return new (int, string)[]
            {
                (3000, "ellatro-white-4k"),
                (2000, "ellatro-white-2.5k"),
                (1080, "ellatro-white-1080")
            };
        }
    }

    public override void Play()
    {
        base.Play();
        // Translating by -100% of its own width moves the sidebar fully out of view, with no
        // transition, so the video has the screen.
        SideBar.Instance.style.translate = new Translate(Length.Percent(-100), 0);
    }

    protected override void OnEnd()
    {
        base.OnEnd();
        AnimateSidebar().Forget();
    }

    private async UniTaskVoid AnimateSidebar()
    {
        SideBar sidebar = SideBar.Instance;

        sidebar.style.transitionProperty = new List<StylePropertyName> { new("translate") };
        sidebar.style.transitionDuration = new List<TimeValue> { new(0.5f) };
        // Setting the translate after the transition properties means this change animates from
        // -100% back to 0.
        sidebar.style.translate = new Translate(Length.Percent(0), 0);
        // The 500 ms wait matches the 0.5 s transition, so the settings are only cleared once the
        // slide has finished. After that, later translate changes, such as the one in Play, snap
        // instantly.
        await UniTask.Delay(500);
        sidebar.style.transitionProperty = null;
        sidebar.style.transitionDuration = null;
    }
}
