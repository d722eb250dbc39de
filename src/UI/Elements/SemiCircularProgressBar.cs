/*
 * Draws a half-ring gauge as a UI Toolkit element: a background arc in the secondary color over
 * the upper half of a circle, a primary-colored arc from the left end up to the progress value,
 * and a round badge holding the title at the arc's left end. Each setter pushes its change into
 * inline styles or requests a repaint. `_progress` is the target value, while `_displayedProgress`
 * is what gets drawn and is moved toward the target either at once or by an eased animation. Only
 * the animation stored in `_progressAnimation` may finish a transition.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
namespace UI.Elements
{
[UxmlElement]
public partial class SemiCircularProgressBar : VisualElement
{
/// <summary>
/// Badge diameter as a fraction of the bar width; the same factor sizes the minimum stub drawn at
/// zero progress.
/// </summary>
private const float BADGE_SIZE_MULTIPLIER = 0.93f;
private const float MIN_SEGMENT_OVER_BADGE = 0.05f;

private string _title = string.Empty;
private Color _primaryColor = new(0.39f, 0.61f, 0.99f, 1f);
private Color _secondaryColor = new(0.06f, 0.14f, 0.33f, 1f);
private float _radius = 140f;
private float _barWidth = 32f;
private float _animationDuration = 0.5f;
private float _progress;
/// <summary>
/// Lags `_progress` while an animation runs; `OnGenerateVisualContent` reads only this value for
/// the filled arc.
/// </summary>
private float _displayedProgress;
private ValueAnimation<float> _progressAnimation;

private readonly VisualElement _badge;
private readonly Label _badgeLabel;

[UxmlAttribute("title")]
public string Title
{
get => _title;
set
{
var safe = value ?? string.Empty;
if (_title == safe) { return; }
_title = safe;
UpdateTitle();
}
}

[UxmlAttribute("primary-color")]
public Color PrimaryColor
{
get => _primaryColor;
set
{
if (_primaryColor.Equals(value)) { return; }
_primaryColor = value;
UpdateColors();
}
}

[UxmlAttribute("secondary-color")]
public Color SecondaryColor
{
get => _secondaryColor;
set
{
if (_secondaryColor.Equals(value)) { return; }
_secondaryColor = value;
UpdateColors();
}
}

[Min(0f)]
[UxmlAttribute("radius")]
public float Radius
{
get => _radius;
set
{
var safe = Mathf.Max(0f, value);
if (Mathf.Approximately(_radius, safe)) { return; }
_radius = safe;
UpdateSize();
MarkDirtyRepaint();
}
}

[Min(0.0001f)]
[UxmlAttribute("bar-width")]
public float BarWidth
{
get => _barWidth;
set
{
var safe = Mathf.Max(0.0001f, value);
if (Mathf.Approximately(_barWidth, safe)) { return; }
_barWidth = safe;
UpdateSize();
UpdateBadgeLayout();
MarkDirtyRepaint();
}
}

[Min(0f)]
[UxmlAttribute("animation-duration")]
public float AnimationDuration
{
get => _animationDuration;
// A duration of zero makes `SetProgress` jump instead of animating.
set => _animationDuration = Mathf.Max(0f, value);
}

public float Progress
{
get => _progress;
set => SetProgress(value);
}

[UxmlAttribute("progress")]
public float UxmlProgress
{
get => _progress;
// Values set from UXML apply without animation.
set => SetProgress(value, false);
}

public SemiCircularProgressBar()
{
style.flexShrink = 0f;
style.overflow = Overflow.Visible;

// Picking is ignored so that pointer events pass through the badge and label to whatever lies
// beneath.
_badge = new VisualElement { pickingMode = PickingMode.Ignore };
_badge.style.position = Position.Absolute;
_badge.style.justifyContent = Justify.Center;
_badge.style.alignItems = Align.Center;
_badge.style.paddingLeft = 0f;
_badge.style.paddingRight = 0f;
_badge.style.paddingTop = 0f;
_badge.style.paddingBottom = 0f;
// A 50% radius on every corner turns the square badge into a circle, because `UpdateBadgeLayout`
// gives it equal width and height.
_badge.style.borderTopLeftRadius = new StyleLength(new Length(50f, LengthUnit.Percent));
_badge.style.borderTopRightRadius = new StyleLength(new Length(50f, LengthUnit.Percent));
_badge.style.borderBottomLeftRadius = new StyleLength(new Length(50f, LengthUnit.Percent));
_badge.style.borderBottomRightRadius = new StyleLength(new Length(50f, LengthUnit.Percent));

_badgeLabel = new Label { pickingMode = PickingMode.Ignore };
_badgeLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
_badgeLabel.style.marginLeft = 0f;
_badgeLabel.style.marginRight = 0f;
_badgeLabel.style.marginTop = 0f;
_badgeLabel.style.marginBottom = 0f;
_badgeLabel.style.paddingLeft = 0f;
_badgeLabel.style.paddingRight = 0f;
_badgeLabel.style.paddingTop = 0f;
_badgeLabel.style.paddingBottom = 0f;
_badgeLabel.style.fontSize = 12.5f;
_badge.Add(_badgeLabel);

hierarchy.Add(_badge);

generateVisualContent += OnGenerateVisualContent;
// A running animation is stopped once the element leaves its panel, so it no longer writes
// progress over time, and the displayed value is moved straight to the target.
RegisterCallback<DetachFromPanelEvent>(_ =>
{
StopActiveAnimation();
_displayedProgress = _progress;
MarkDirtyRepaint();
});

// Pushes the field defaults into styles, since the setters skip work when the value is unchanged.
UpdateTitle();
UpdateColors();
UpdateSize();
UpdateBadgeLayout();
}

public void SetProgress(float progress, bool animate = true)
{
// The unclamped input is compared with the clamped target, and changes under 0.004 are dropped;
// for example, 0.5 to 0.503 does nothing.
if (progress == _progress || Math.Abs(progress - _progress) < 0.004f) { return; }
var clamped = Mathf.Clamp01(progress);
_progress = clamped;

if (!animate || _animationDuration <= 0f)
{
StopActiveAnimation();

if (!Mathf.Approximately(_displayedProgress, clamped))
{
_displayedProgress = clamped;
MarkDirtyRepaint();
}

return;
}

// The animation starts from the value currently drawn rather than from the old target, so
// retargeting mid-animation does not jump.
var from = _displayedProgress;
var to = clamped;

if (Mathf.Approximately(from, to))
{
StopActiveAnimation();
_displayedProgress = to;
MarkDirtyRepaint();

return;
}

StopActiveAnimation();

// For example, 0.5 s becomes 500 ms; the result is never below 1 ms.
var durationMs = Mathf.Max(1, Mathf.RoundToInt(_animationDuration * 1000f));
var animation = experimental.animation
.Start(from, to, durationMs, (_, value) =>
{
_displayedProgress = value;
MarkDirtyRepaint();
})
.Ease(Easing.OutCubic);

// The identity check makes a completion from a replaced or stopped animation a no-op. On a real
// finish it snaps to the exact target.
animation.OnCompleted(() =>
{
if (_progressAnimation == animation)
{
_displayedProgress = _progress;
MarkDirtyRepaint();
_progressAnimation = null;
}
});

_progressAnimation = animation;
}

private void StopActiveAnimation()
{
if (_progressAnimation == null) { return; }
// The field is cleared before `Stop`, so any completion callback raised during the stop fails the
// identity check above.
var anim = _progressAnimation;
_progressAnimation = null;
anim.Stop();
}

private void UpdateTitle()
{
_badgeLabel.text = _title;
}

private void UpdateColors()
{
_badge.style.backgroundColor = _secondaryColor;
_badgeLabel.style.color = _primaryColor;
MarkDirtyRepaint();
}

private void UpdateSize()
{
var radius = Mathf.Max(0f, _radius);
// The bar width is added to both dimensions so that half a stroke fits on each side of the ring;
// with radius 140 and width 32, the element is 312 by 172.
var width = radius * 2f + _barWidth;
var height = radius + _barWidth;
style.width = width;
style.height = height;
UpdateBadgeLayout();
}

private void UpdateBadgeLayout()
{
var radius = Mathf.Max(0f, _radius);
var barWidth = Mathf.Max(0.0001f, _barWidth);
var width = radius * 2f + barWidth;
var height = radius + barWidth;

var centerX = width * 0.5f;
var centerY = height - barWidth * 0.5f;
// This equals `barWidth / 2` and, together with `centerY`, is the left end of the arc. With the
// defaults, the badge center is at (16, 156).
var leftArcEnd = centerX - radius;
var rightArcEnd = centerY;

// With the defaults, the badge is 29.76 wide, placed at left 1.12 and top 141.12, with a font size
// of about 19.6.
var badgeSize = barWidth * BADGE_SIZE_MULTIPLIER;
var half = badgeSize * 0.5f;
_badge.style.width = badgeSize;
_badge.style.height = badgeSize;
_badge.style.left = leftArcEnd - half;
_badge.style.top = rightArcEnd - half;

_badgeLabel.style.fontSize = badgeSize * 0.66f;
}

private void OnGenerateVisualContent(MeshGenerationContext ctx)
{
var radius = Mathf.Max(0f, _radius);
var barWidth = Mathf.Max(0.0001f, _barWidth);
// Nothing is drawn for a zero radius, and a zero-sized `contentRect` also stops drawing.
if (radius <= 0f || barWidth <= 0f) { return; }

var rect = contentRect;
if (rect.width <= 0f || rect.height <= 0f) { return; }

// This center matches the one in `UpdateBadgeLayout` only while `contentRect` equals the styled
// size.
var center = GetArcCenter(rect, barWidth);
var painter = ctx.painter2D;
painter.lineWidth = barWidth;
painter.lineCap = LineCap.Round;
painter.lineJoin = LineJoin.Round;

painter.strokeColor = _secondaryColor;
painter.BeginPath();
painter.Arc(center, radius, 180f, 360f, ArcDirection.Clockwise);
painter.Stroke();

const float minSegmentOverBadge = MIN_SEGMENT_OVER_BADGE;
// This is the fraction of the half circumference (π·radius) that equals 5% of the badge diameter.
// With the defaults, 1.488 / 439.8 ≈ 0.0034.
var lowProgressEpsilon = Mathf.Clamp01(barWidth * BADGE_SIZE_MULTIPLIER * minSegmentOverBadge / (Mathf.PI * radius));
// When the target is zero, a short stub is still drawn under the badge; it is not applied while a
// positive target is being animated.
var normalizedProgress = _progress <= 0f
? Mathf.Max(_displayedProgress, lowProgressEpsilon)
: _displayedProgress;
if (normalizedProgress <= 0f) { return; }

// Maps progress onto the clockwise sweep; for example, 0.5 gives 270°, the top of the ring.
var endAngle = Mathf.Lerp(180f, 360f, Mathf.Clamp01(normalizedProgress));
painter.strokeColor = _primaryColor;
painter.BeginPath();
painter.Arc(center, radius, 180f, endAngle, ArcDirection.Clockwise);
painter.Stroke();
}

/// <summary>
/// The center is half a stroke above the bottom edge, so the lower half of the stroke stays inside
/// the rectangle.
/// </summary>
private static Vector2 GetArcCenter(Rect rect, float thickness)
{
var centerX = rect.xMin + rect.width * 0.5f;
var centerY = rect.yMax - thickness * 0.5f;
return new Vector2(centerX, centerY);
}
}
}
