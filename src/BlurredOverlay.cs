using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI-Toolkit Image-обёртка, которая рисует свежее размыто-заэкранное изображение.
/// При вызове <see cref="Show"/> оно делает backdrop-фокусную фотографию игрового мира,
/// прогоняет через <see cref="DualKawaseBlur"/> и плавно проявляет.
/// Повторное включение с тем же хэшем использует кэшированную текстуру.
/// </summary>
[UxmlElement]
public partial class BlurredOverlay : Image
{
    /* ---------- настройка размытия ---------- */
    const int _blurIterations = 4;
    /// <summary>
    /// Each blur iteration adds 0.5 to this base offset, so with four iterations the down passes
    /// use offsets 2.3, 2.8, 3.3 and 3.8.
    /// </summary>
    const float _blurOffset = 2.3f;
    /// <summary>
    /// The blur source is half the screen size, so a 1920x1080 screen is rendered at 960x540 before
    /// it is down-sampled further.
    /// </summary>
    const float _downscale = .5f;
    /// <summary>
    /// This delay gives UI Toolkit a frame to register opacity 0 before it is set to 1, so the
    /// opacity transition actually plays.
    /// </summary>
    const int kShowKickMs = 50;
    const int kFadeMs = 500;

    /// <summary>
    /// Camera.main is read once here and read again in Show when this reference has become null.
    /// </summary>
    Camera _camera;   // кэшированная ссылка на камеру
    RenderTexture _rt;   // итоговое изображение
    string _rtHash; // хэш для кэширования
    /// <summary>
    /// Show and Hide share one token source, so starting either one cancels the delay the other is
    /// still awaiting.
    /// </summary>
    CancellationTokenSource _opCts;

    const int BlurHideDelayMs = 140; // сколько ждать до начала fade, чтобы скрыть лаг

    /// <summary>Единственный экземпляр, чтобы другие системы могли вызывать Show/Hide.</summary>
    public static BlurredOverlay Instance { get; private set; }

    /* ---------- ctor ---------- */
    public BlurredOverlay()
    {
        // The most recently constructed overlay replaces any earlier one as the shared instance.
        Instance = this;

        DualKawaseBlur.Initialize();
        _camera = Camera.main;

        // fade-in/out styling
        style.transitionProperty = new List<StylePropertyName> { "opacity" };
        // kFadeMs is in milliseconds while TimeValue takes seconds, so 500 becomes 0.5 s. Hide
        // waits the same kFadeMs, so its cleanup runs only after the fade ends.
        style.transitionDuration = new List<TimeValue> { new TimeValue(kFadeMs / 1000f, TimeUnit.Second) };

        style.position = Position.Absolute;
        style.opacity = 0f;
        style.top = 0f;
        style.left = 0f;
        style.width = Length.Percent(100f);
        style.height = Length.Percent(100f);
        // Ignoring picking lets clicks pass through the full-screen overlay to the interface
        // beneath it.
        pickingMode = PickingMode.Ignore;
        tintColor = new Color(.6f, .6f, .6f, 1f);
        scaleMode = ScaleMode.StretchToFill;
    }

    /// <summary>Делает снимок экрана, блюрит и показывает оверлей.</summary>
    /// <param name="hash">Произвольный хэш сцены для кэширования.</param>
    public async UniTask Show(string hash = null)
    {
        // Taking a new token first cancels any Hide still in progress, so it cannot clear the
        // image or hide the overlay after this Show.
        var token = ResetOpToken();
        /* 1) (re)capture background if needed */
        if (_camera == null) _camera = Camera.main; // re-acquire on scene load
        // The cached texture is reused only when a non-empty hash matches. A null or empty hash
        // always triggers a fresh capture.
        if (!string.IsNullOrEmpty(hash) && _rt != null && _rtHash == hash) { /* reuse */ }
        else
        {
            // The old texture is released before a new one is made, so repeated captures do not
            // leave textures behind.
            ReleaseRT();
            _rt = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
            _rtHash = hash;

            DualKawaseBlur.Blur(_camera, _rt,
                                downscale: _downscale,
                                iterations: _blurIterations,
                                baseOffset: _blurOffset);
        }

        /* 2) подключаем текстуру */
        this.image = _rt;

        /* 3) делаем видимым с нулевой непрозрачностью, кикаем
              надстройку так, чтобы UI-Toolkit зарегистрировал исходное состояние */
        style.display = DisplayStyle.Flex;

        // If a later Show or Hide cancels this delay, opacity is not raised, and the caller that
        // cancelled it controls visibility.
        try
        {
            await UniTask.Delay(kShowKickMs, false, PlayerLoopTiming.Update, token);
        }
        catch (OperationCanceledException)
        {
            /* прервано — спокойно выходим, оставляя того, кто прервал,
               управлять видимостью */
            return;
        }

        /* 4) плавный fade-in */
        style.opacity = 1f;
    }

    /// <summary>
    /// Hide keeps the texture. Only Show's recapture path releases it, so a later Show with the
    /// same hash can reuse it.
    /// </summary>
    public async UniTask Hide()
    {
        var token = ResetOpToken();
        try
        {
            // ждём, пока не проскочит рывок
            await UniTask.Delay(BlurHideDelayMs, false, PlayerLoopTiming.Update, token);

            // начинаем fade
            style.opacity = 0f;

            // ждём окончания анимации
            await UniTask.Delay(kFadeMs, false, PlayerLoopTiming.Update, token);
        }
        catch (OperationCanceledException)
        {
            // прервано вызовом Show() так что фон что-то делает - не сбрасываем texture и не делаем display=None
            return;
        }

        // This point is reached only when neither delay was cancelled, so the image is cleared
        // after the fade has fully finished.
        image = null;
        style.display = DisplayStyle.None;
    }

    CancellationToken ResetOpToken()
    {
        // The old source is cancelled before it is disposed, so awaiters holding its token still
        // see the cancellation.
        _opCts?.Cancel();
        _opCts?.Dispose();
        _opCts = new CancellationTokenSource();
        return _opCts.Token;
    }

    /* ---------- housekeeping ---------- */
    void ReleaseRT()
    {
        if (_rt != null)
        {
            _rt.Release();
            _rt = null;
            _rtHash = null;
        }
    }

    [Serializable]
    public new class UxmlSerializedData : Image.UxmlSerializedData
    {
        public override object CreateInstance() => new BlurredOverlay();
    }
}

/// <summary>
/// This is a two-pass blur material with pass 0 for halving and pass 1 for doubling. Initialize
/// must load the material before any Blur call.
/// </summary>
public static class DualKawaseBlur
{
    static readonly int ID_Offset = Shader.PropertyToID("_Offset");
    static Material _mat;

    /*──────────────────────────────────────────*/
    #region Public API
    public static void Initialize()
    {
        if (_mat == null)
        {
            // The material is loaded from Resources only once and then shared by every caller.
            _mat = Resources.Load<Material>("DualKawase");
        }
    }

    /// <summary>Блюрит всё, что сейчас рендерит камера.</summary>
    /// <remarks>Эффективное размытие заднего фона</remarks>
    /// <param name="downscale">0-1 дробь (0.5 = половинное разрешение).</param>
    /// <param name="iterations">Сколько пар down→up проходов.</param>
    /// <param name="baseOffset">Начальный радиус в пикселях (UV×текселе).</param>
    public static void Blur(
        Camera cam,
        RenderTexture dst,          // RT до которого будет размыт кадр
        float downscale,            // ↓-разрешение RT
        int iterations = 4,         // 2-6 типично
        float baseOffset = 2f)
    {
        // 1) RT размером экрана × downscale
        RenderTexture rt = FromCameraToRT(cam, downscale);
        // The temporary low-resolution frame is released right after the blur, because only dst
        // holds the result.
        Blur(rt, dst, iterations, baseOffset);
        RenderTexture.ReleaseTemporary(rt);
    }

    /// <summary>
    /// рендерит камеру во временный RT уменьшенного разрешения
    /// </summary>
    public static RenderTexture FromCameraToRT(Camera cam, float downscale)
    {
        // Max(1, …) keeps the texture at least 1x1 even for a tiny screen or a downscale near
        // zero.
        int w = Mathf.Max(1, Mathf.RoundToInt(Screen.width * downscale));
        int h = Mathf.Max(1, Mathf.RoundToInt(Screen.height * downscale));
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);

        // сохраняем старую цель, рендерим во временный RT
        RenderTexture oldTarget = cam.targetTexture;
        cam.targetTexture = rt;
        cam.Render();
        // The camera's previous target is restored so that its normal rendering is not redirected.
        cam.targetTexture = oldTarget;
        return rt;
    }

    /// <summary>Блюрит RenderTexture (src → dst).</summary>
    /// <remarks>
    ///   ▸ <paramref name="iterations"/> — серийное количество down & up уровней.
    ///   ▸ <paramref name="baseOffset"/>   — начальное смещение (пиксели) для итерации 0; растет на 0,5 px за итерацию для более широкого ореола.
    /// </remarks>
    public static void Blur(
        RenderTexture src,
        RenderTexture dst,
        int iterations = 4,
        float baseOffset = 2f)
    {
        // The clamp bounds the mip chain. At 8 levels a 960x540 source already shrinks to 3x2.
        iterations = Mathf.Clamp(iterations, 1, 8);

        var mip = new List<RenderTexture>(iterations);

        /*------------------ Down-sample ------------------*/
        RenderTexture down = src;
        // Each level halves the previous one, for example 960x540, then 480x270, 240x135 and
        // 120x67.
        for (int i = 0; i < iterations; i++)
        {
            // The shift rounds down, and Max(1, …) stops the size at 1 once a side reaches 1.
            int w = Mathf.Max(1, down.width >> 1);   // делим на 2
            int h = Mathf.Max(1, down.height >> 1);

            var rt = RenderTexture.GetTemporary(w, h, 0, src.format);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;

            float offset = baseOffset + i * 0.5f;
            _mat.SetFloat(ID_Offset, offset);
            // From the second iteration on, the source of this pass is the previous mip level, so
            // each level blurs the one before it.
            Graphics.Blit(down, rt, _mat, 0);   // PASS 0 — down

            mip.Add(rt);
            down = rt;
        }

        /*------------------ Up-sample ------------------*/

        // walk back up from the second-to-last level down to level 0
        for (int i = iterations - 2; i >= 0; i--)
        {
            // Each up pass writes at the size of mip level i, which doubles the previous result
            // back toward the first level.
            var nextUp = mip[i];

            int w = nextUp.width;
            int h = nextUp.height;

            var rt = RenderTexture.GetTemporary(w, h, 0, src.format);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;

            float offset = baseOffset + i * 0.5f;   // same radius as down-pass i
            _mat.SetFloat(ID_Offset, offset);
            Graphics.Blit(down, rt, _mat, 1);       // PASS 1 — up

            // On the first up step this releases the smallest mip level. For that reason the
            // cleanup loop below skips the last entry.
            RenderTexture.ReleaseTemporary(down);
            down = rt;
        }
        // Final up step into dst
        _mat.SetFloat(ID_Offset, baseOffset);
        // The last up pass writes straight into dst at whatever size dst has, so the result is
        // scaled to the full target.
        Graphics.Blit(down, dst, _mat, 1);           // PASS 1 — up
        // This releases either the last up-sample result or, with one iteration, mip[0]. In both
        // cases cleanup must not release it again.
        RenderTexture.ReleaseTemporary(down);

        /*------------------ Clean-up ------------------*/

        for (int i = 0; i < mip.Count - 1; i++)
            RenderTexture.ReleaseTemporary(mip[i]);
        mip.Clear();
    }
    #endregion
}
