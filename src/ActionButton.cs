/*
 * A UI Toolkit element that wraps a Button with an icon image inside it, a label beside it, a
 * colour modifier class, a disabled state and an icon spin animation. It also nests two progress
 * overlays that insert themselves as the button's first child. Property setters store the new
 * value and then call ApplyText, ApplyIcon or ChangeColor, which update the existing child
 * elements in place. Both constructors build the child tree through Initialize. The spin is a
 * repeating scheduled item on the icon, timed from the icon's resolved transition duration. The
 * indeterminate bar loops a translate animation with two scheduled items that run only while it is
 * on a panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class ActionButton : VisualElement
{
    /// <summary>
    /// The prefix is joined directly to the icon name with no separator, so it keeps its trailing
    /// slash: "buttons/" plus "gear" loads "buttons/gear".
    /// </summary>
    private const string ButtonIconsResources = "buttons/";
    
    private const string USSActionButton = "btn-icon__button";
    private const string USSButtonLabel = "btn-icon__label";
    
    private const string USSButtonContainer = "btn-icon";
    private const string USSButtonIcon = "btn-icon__icon";
    private const string USSButtonIconRotationEnabled = "btn-icon__icon--rotation-enabled";
    /// <summary>
    /// The enum member name is appended to this prefix, so Color.Red gives "btn-icon--color-Red".
    /// ChangeColor swaps exactly one such class.
    /// </summary>
    private const string USSButtonColor = "btn-icon--color-";
    /// <summary>
    /// This class is toggled on the outer container, while the inner Button is disabled separately
    /// through SetEnabled.
    /// </summary>
    private const string Disabled = "disabled";

    
    private Button _button;
    private VisualElement _icon;
    private Image _iconImage; 
    private Label _label;
    
    /// <summary>
    /// An explicit sprite from the constructor wins over the name lookup and is shown through
    /// Image.sprite. Setting IconName clears it.
    /// </summary>
    private Sprite _iconSprite;
    
    /// <summary>
    /// Starts as true, so only a false value gets past the Enabled setter's equality check on a
    /// fresh button.
    /// </summary>
    private bool _enabled = true;
    
    private Color _color;
    private string _text = string.Empty;
    private string _textIcon = string.Empty;
    
    private string _iconName = string.Empty;
    /// <summary>
    /// Only the parameterised constructor replaces this prefix; icons set later through IconName
    /// still load from it.
    /// </summary>
    private string _iconPath = ButtonIconsResources;
    
    /// <summary>
    /// Fixed at construction. It adds the rotation-enabled class in Initialize and gates both
    /// ToggleRotation and RotateIcon.
    /// </summary>
    private bool _isRotatable;
    /// <summary>
    /// Non-null while a spin schedule is active. StartRotation refuses to start a second one, and
    /// StopRotation clears it.
    /// </summary>
    private IVisualElementScheduledItem _rotation;

    [UxmlAttribute("enabled")]
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (value == _enabled) return;
            _enabled = value;
            EnableInClassList(Disabled, !value);
            _button.SetEnabled(value);
        }
    }

    /// <summary>
    /// This property is write-only. True starts a continuous spin, and false stops it and resets
    /// the scale.
    /// </summary>
    public bool Rotation
    {
        set => ToggleRotation(value);
    }
    
    [CreateProperty, UxmlAttribute("text")]
    public string Text
    {
        get => _text;
        set
        {
            // Null is normalised to empty, so null and "" compare equal and both remove the label.
            var newText = value ?? string.Empty;
            if (_text == newText) return;
            _text = newText;
            ApplyText();
        }
    }
    
    [CreateProperty, UxmlAttribute("text-icon")]
    public string TextIcon
    {
        get => _textIcon;
        set
        {
            var newTextIcon = value ?? string.Empty;
            if (_textIcon == newTextIcon) return;
            _textIcon = newTextIcon;
            // This goes into the inner Button's own text, unlike Text, whose label sits next to
            // the button in the container.
            _button.text = _textIcon;
        }
    }

    [UxmlAttribute("icon-name")]
    public string IconName
    {
        get => _iconName;
        set
        {
            var newIconName = value ?? string.Empty;
            if (_iconName == newIconName) return;
            _iconName = newIconName;
            // Dropping the explicit sprite makes ApplyIcon resolve the icon by name from _iconPath
            // instead.
            _iconSprite = null;
            ApplyIcon();
        }
    }

    [UxmlAttribute("color")]
    public Color ButtonColor
    {
        get => _color;
        set
        {
            if (_color == value) return;
            ChangeColor(value);
        }
    }

    /// <summary>
    /// Handlers attach straight to the inner Button. A handler passed to the constructor is
    /// registered through the Button(Action) constructor instead.
    /// </summary>
    public event Action Clicked
    {
        add => _button.clicked += value;
        remove => _button.clicked -= value;
    }
    
    public enum Color
    {
        [Description("Blue")] Blue,
        [Description("Green")] Green,
        [Description("Red")] Red,
        [Description("Orange")] Orange,
        [Description("Transparent")] Transparent
    }

    /// <summary>
    /// The parameterless path used by UXML keeps the field defaults: Blue (the first enum value),
    /// no text, no icon and no rotation.
    /// </summary>
    public ActionButton() => Initialize(clicked: null);
    
    public ActionButton(Action clicked, 
        string text = "", 
        Color color = Color.Blue,
        bool enabled = true,
        string className = "",
        string iconName = null,
        string iconPath = ButtonIconsResources,
        Sprite iconSprite = null,
        bool iconRotated = false)
    {
        // These fields are assigned before Initialize because Initialize reads _color,
        // _isRotatable and the icon and text fields to build the children.
        _color = color;
        _text = text ?? string.Empty;
        _iconName = iconName ?? string.Empty;
        _iconPath = iconPath ?? string.Empty;
        _iconSprite = iconSprite;
        _isRotatable = iconRotated;
        Initialize(clicked);

        if (className != "")
            AddToClassList(className);
        // The value is only assigned when false, since _enabled already starts true.
        if(enabled == false)
            Enabled = enabled;
    }
    
    /// <summary>
    /// Order matters here: the colour classes go on first, then the button and the icon image
    /// inside it, then the icon and label are applied. The label is appended to the container after
    /// the button, not inside it.
    /// </summary>
    private void Initialize(Action clicked)
    {
        AddToClassList(USSButtonContainer);
        AddToClassList(USSButtonColor + _color);
        
        _button = clicked != null ? new Button(clicked) : new Button();
        _button.AddToClassList(USSActionButton);
        Add(_button);
        
        _iconImage = new Image();
        _iconImage.AddToClassList(USSButtonIcon);
        if (_isRotatable) _iconImage.AddToClassList(USSButtonIconRotationEnabled);
        _button.Add(_iconImage);
        _icon = _iconImage;
        
        ApplyIcon();
        ApplyText();
    }

    /// <summary>
    /// The label is created lazily, removed when the text is empty, and otherwise updated in place.
    /// For example, "Save" to "" removes it, and "" to "Load" creates a new label after the button.
    /// </summary>
    private void ApplyText()
    {
        if (string.IsNullOrEmpty(_text))
        {
            if (_label == null) return;
            _label.RemoveFromHierarchy();
            _label = null;
            return;
        }

        if (_label == null)
        {
            _label = new Label(_text);
            _label.AddToClassList(USSButtonLabel);
            Add(_label);
            return;
        }

        _label.text = _text;
    }
    
    private void ApplyIcon()
    {
        // This returns if it is called before Initialize has created the image.
        if (_iconImage == null) return;

        // Icon resolution works like this. With _iconPath "buttons/" and _iconName "gear" and no
        // explicit sprite, Resources.Load<Sprite>("buttons/gear") is tried. If it finds nothing,
        // the image ends up blank.
        var icon = _iconSprite;
        if (icon == null && !string.IsNullOrEmpty(_iconName))
            icon = Resources.Load<Sprite>($"{_iconPath}{_iconName}");

        // The branch depends on the explicit sprite, not on the resolved one. A sprite loaded by
        // name is shown as its texture through Image.image, while a constructor-supplied sprite
        // goes through Image.sprite. In each branch the other property is cleared.
        if (_iconSprite == null)
        {
            _iconImage.sprite = null;
            _iconImage.image = icon != null ? icon.texture : null;
            return;
        }
        
        _iconImage.image = null;
        _iconImage.sprite = icon;
    }

    /// <summary>
    /// This logs a warning instead of starting a spin when the button was built without
    /// iconRotated. Stopping is always allowed.
    /// </summary>
    private void ToggleRotation(bool shouldRotate)
    {
        if (_icon == null)
        {
            Debug.LogWarning("Icon is not set to make rotation");
            return;
        }

        if (!_isRotatable && shouldRotate)
        {
            Debug.LogWarning("Icon rotation is disabled for this ActionButton");
            return;
        }

        if (shouldRotate)
        {
            StartRotation();
        }
        else
        {
            StopRotation();
        }
    }

    /// <summary>
    /// The interval is the first transition duration on the icon, converted to milliseconds, minus
    /// 100. For example, 0.5s gives 500ms, so a tick runs immediately and then every 400ms. Each
    /// tick adds angle to the current inline rotation. When scaleMultiplier is non-zero, the tick
    /// also alternates the scale: up to the multiplier while x is below 1, otherwise down to 0.85.
    /// </summary>
    private async void StartRotation(bool once = false, float angle = 360, float scaleMultiplier = 1.06f)
    {
        // An active spin is never stacked, so RotateIcon does nothing while a continuous spin is
        // running.
        if (_rotation != null) return;
        
        var duration = _icon.resolvedStyle.transitionDuration.FirstOrDefault();
        var timeMsDuration = duration.unit == TimeUnit.Second ? (int)(duration.value * 1000) : (int)duration.value;
        
        _rotation = _icon.schedule.Execute(() =>
        {
            _icon.style.rotate 
                = new StyleRotate(
                    new Rotate(new Angle(_icon.style.rotate.value.angle.value + angle)));
            
            if(scaleMultiplier != 0)
                _icon.style.scale 
                    = new StyleScale(
                        new Scale(_icon.style.scale.value.value.x < 1 
                            ? new Vector2(scaleMultiplier, scaleMultiplier) 
                            : new Vector2(0.85f, 0.85f)));
            
            
        }).StartingIn(0).Every(timeMsDuration-100);

        // Only RotateIcon passes once. With a 500ms duration it waits 350ms and stops before the
        // second tick at 400ms, so exactly one turn plays.
        if (once)
        {
            await Task.Delay(Math.Max(0, timeMsDuration-150));
            StopRotation();
        }
    }

    /// <summary>
    /// The scale returns to 1, but the accumulated rotation stays in the inline style. With the
    /// default 360-degree step, that is always a whole number of turns.
    /// </summary>
    private void StopRotation()
    {
        if (_rotation == null) return;
        
        _icon.style.scale = new StyleScale(new Scale(new Vector2(1, 1)));
        
        _rotation.Pause();
        _rotation = null;
    }

    /// <summary>
    /// Plays a single turn without the scale pulse, after the same icon and rotatable checks as
    /// ToggleRotation.
    /// </summary>
    public void RotateIcon()
    {
        if (_icon == null)
        {
            Debug.LogWarning("Icon is not set to make rotation");
            return;
        }
        
        if (!_isRotatable)
        {
            Debug.LogWarning("Icon rotation is disabled for this ActionButton");
            return;
        }

        StartRotation(true, scaleMultiplier: 0);
    }
    
    /// <summary>
    /// Swaps the modifier class. For example, going from Blue to Green removes
    /// "btn-icon--color-Blue" and adds "btn-icon--color-Green".
    /// </summary>
    public void ChangeColor(Color color)
    {
        if(_color == color) return;
        
        RemoveFromClassList(USSButtonColor + _color);
        AddToClassList(USSButtonColor + color);
        _color = color;
    }

    /// <summary>
    /// Both overlays are placed inside the inner Button, not the outer container.
    /// </summary>
    public void SetProgressBar(ProgressBar progressBar) => progressBar.Attach(_button);
    public void SetProgressBar(IndeterminateProgressBar progressBar) => progressBar.Attach(_button);
    
    /// <summary>
    /// A determinate overlay whose full-size fill is slid in from the left with translate.
    /// </summary>
    public class ProgressBar : VisualElement
    {
        private float _progress;
        public float Progress
        {
            get => _progress;
            set
            {
                // The value is clamped to the 0 to 1 range, and the fill is shifted left by the
                // unfilled share. For example, 0.3 gives -70%, showing 30% of the width, and 1.5
                // clamps to 1, which gives 0%.
                _progress = Mathf.Clamp01(value);
                _progressFill.style.translate = new Translate(Length.Percent(-100 + _progress * 100), Length.Percent(0));
            }
        }
    
        private VisualElement _progressFill;
        
        public ProgressBar()
        {
            pickingMode = PickingMode.Ignore;
            style.width = Length.Percent(100);
            style.height = Length.Percent(100);
            style.position = Position.Absolute;
            style.overflow = Overflow.Hidden;
            
            style.left = 0;
            style.top = 0;

            // The fill starts fully off to the left at -100%. Its 0.2s translate transition
            // smooths each change to Progress.
            _progressFill = new VisualElement()
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    width = Length.Percent(100),
                    height = Length.Percent(100),
                    backgroundColor = new StyleColor(new UnityEngine.Color(0 / 255f, 151 / 255f, 114 / 255f)),
                    
                    transitionProperty = new List<StylePropertyName> {"translate"},
                    transitionDuration = new List<TimeValue> { new (0.2f) },
                    
                    translate = new Translate(Length.Percent(-100), Length.Percent(0))
                },
                usageHints = UsageHints.DynamicTransform
            };
            
            Add(_progressFill);
        }
    
        public void Attach(Button button)
        {
            // The overlay is reinserted only when it is not already the button's first child.
            // Being first, it is drawn before the icon.
            if (parent != button || button.IndexOf(this) != 0)
            {
                button.Insert(0, this);
            }

            // The button's resolved size and corner radii are copied once, at call time. The
            // negative border offsets stretch the overlay over the border area. Later resizing of
            // the button is not followed.
            var buttonResolved = button.resolvedStyle;
            
            style.width = buttonResolved.width;
            style.height = buttonResolved.height;
            style.top = -buttonResolved.borderTopWidth;
            style.left = -buttonResolved.borderLeftWidth;
            style.borderBottomLeftRadius = buttonResolved.borderBottomLeftRadius;
            style.borderTopLeftRadius = buttonResolved.borderTopLeftRadius;
            style.borderBottomRightRadius = buttonResolved.borderBottomRightRadius;
            style.borderTopRightRadius = buttonResolved.borderTopRightRadius;
        }
    }

    /// <summary>
    /// An overlay showing a looping left-to-right sweep with no known progress. Start and Stop set
    /// the request, while panel attach and detach decide whether the schedule actually runs.
    /// </summary>
    public class IndeterminateProgressBar : VisualElement
    {
        private const string USSIndeterminateProgress = "btn-icon__indeterminate-progress";
        private const string USSIndeterminateProgressFill = "btn-icon__indeterminate-progress-fill";
        /// <summary>
        /// With these timings the sweep begins 80ms into a cycle and ends at 1280ms, before the
        /// reset at 1400ms. The next sweep then starts at 1480ms.
        /// </summary>
        private const int AnimationDurationMs = 1200;
        private const int CycleDurationMs = 1400;
        private const int StartDelayMs = 80;

        private static readonly StyleList<StylePropertyName> TransitionProperties = new(new List<StylePropertyName>
        {
            new("translate")
        });

        private static readonly StyleList<TimeValue> InstantDuration = new(new List<TimeValue>
        {
            new(0)
        });

        private static readonly StyleList<TimeValue> AnimationDuration = new(new List<TimeValue>
        {
            new(AnimationDurationMs, TimeUnit.Millisecond)
        });

        private static readonly StyleList<EasingFunction> LinearTiming = new(new List<EasingFunction>
        {
            new(EasingMode.Linear)
        });
        
        private readonly VisualElement _fill;
        private IVisualElementScheduledItem _resetItem;
        private IVisualElementScheduledItem _animateItem;
        /// <summary>
        /// _isRunning records whether Start has been requested. _isScheduleRunning records whether
        /// the scheduled items are active, which also requires a panel.
        /// </summary>
        private bool _isRunning;
        private bool _isScheduleRunning;

        public IndeterminateProgressBar()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList(USSIndeterminateProgress);
            style.position = Position.Absolute;
            style.overflow = Overflow.Hidden;

            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;

            _fill = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                usageHints = UsageHints.DynamicTransform,
                style =
                {
                    width = Length.Percent(100),
                    height = Length.Percent(100),

                    // Вместо обобщенного all-анимирования используем одну вычислимую translate-анимацию.
                    transitionProperty = TransitionProperties,

                    // Первый reset в цикле выполняется мгновенно, второй отдельный call перед движением делает smooth-анимацию.
                    transitionDuration = InstantDuration,

                    // Линейная timing-функция удерживает постоянный темп полоски.
                    transitionTimingFunction = LinearTiming,

                    translate = new Translate(Length.Percent(-100), Length.Percent(0))
                }
            };

            _fill.AddToClassList(USSIndeterminateProgressFill);
            Add(_fill);

            // These callbacks let a running bar pause when it leaves a panel and resume when it
            // returns.
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        public void Attach(Button button)
        {
            if (parent != button || button.IndexOf(this) != 0)
            {
                button.Insert(0, this);
            }
        }

        /// <summary>
        /// If the bar is not yet on a panel, StartSchedule returns early and OnAttachToPanel starts
        /// it later.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;

            _isRunning = true;
            ResetVisual();
            StartSchedule();
        }

        public void Stop()
        {
            if (!_isRunning) return;

            _isRunning = false;
            PauseSchedule();
            ResetVisual();
        }

        private void OnAttachToPanel(AttachToPanelEvent _)
        {
            if (_isRunning) StartSchedule();
        }

        /// <summary>
        /// _isRunning is left unchanged here, so reattaching resumes the animation.
        /// </summary>
        private void OnDetachFromPanel(DetachFromPanelEvent _)
        {
            PauseSchedule();
            ResetVisual();
        }

        private void StartSchedule()
        {
            // Scheduling needs a panel. The flag also keeps repeated calls from rescheduling the
            // items.
            if (_isScheduleRunning || panel == null) return;

            // Both items are created once, paused, and reused on every later start.
            EnsureSchedule();
            _isScheduleRunning = true;
            ResetVisual();
            // ExecuteLater sets each item's first run, giving the reset at 1400ms and the sweep at
            // 80ms. After that, both repeat every 1400ms.
            _resetItem.Resume();
            _resetItem.ExecuteLater(CycleDurationMs);
            _animateItem.Resume();
            _animateItem.ExecuteLater(StartDelayMs);
        }

        private void PauseSchedule()
        {
            _isScheduleRunning = false;
            _resetItem?.Pause();
            _animateItem?.Pause();
        }

        private void EnsureSchedule()
        {
            if (_resetItem != null) return;

            _resetItem = _fill.schedule.Execute(ResetCycle).Every(CycleDurationMs);
            _animateItem = _fill.schedule.Execute(AnimateCycle).Every(CycleDurationMs);
            _resetItem.Pause();
            _animateItem.Pause();
        }

        private void ResetCycle()
        {
            // Ticks are ignored unless the schedule is flagged as running.
            if (!_isScheduleRunning) return;
            ResetVisual();
        }

        private void AnimateCycle()
        {
            if (!_isScheduleRunning) return;

            // The duration is switched to 1200ms before the translate changes, so this move
            // animates. ResetVisual switches it back to instant.
            _fill.style.transitionDuration = AnimationDuration;
            _fill.style.translate = new Translate(Length.Percent(100), Length.Percent(0));
        }

        private void ResetVisual()
        {
            // Смещение вернулось в норму без анимации, чтобы не было ожидания свойства, а сразу новое начало.
            _fill.style.transitionDuration = InstantDuration;
            _fill.style.translate = new Translate(Length.Percent(-100), Length.Percent(0));
        }
    }
}
