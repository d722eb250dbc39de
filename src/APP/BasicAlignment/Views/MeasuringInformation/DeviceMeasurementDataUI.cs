/*
 * Shows live readings for the S and M units: angle labels, optional circular indicators, S and M
 * markers on a BubbleTrack, and two laser-position elements. The constructor builds the element
 * tree once. Show binds a reaction on Devices.Instance that rewrites every widget when the values
 * it reads change, then applies the visible styles after 10 ms. Hide unbinds, applies the hidden
 * styles, and removes the element from layout after 350 ms. BindModel unbinds first, so at most
 * one reaction is active at a time.
 */
using System;
using System.Globalization;
using Libraries.TelmeZaAlgorithms;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;
using UniMob;

namespace APP.BasicAlignment.Views.MeasuringInformation
{
  [UxmlElement]
  public partial class DeviceMeasurementDataUI : VisualElement
  {
    public static DeviceMeasurementDataUI Instance { get; private set; }
    public const string STYLE_RESOURCE = "DeviceMeasurementDataUI";

    private Label _deviceAngleS;
    private Label _deviceAngleM;
    private DeviceIndicatorCircular _indicatorCircularS;
    private DeviceIndicatorCircular _indicatorCircularM;
    private Label _bubbleIndicatorS;
    private Label _bubbleIndicatorM;
    private VisualElement _bubbleContainer;
    private LaserPosition _laserPositionS;
    private LaserPosition _laserPositionM;

    private Action _unBind;
    private IVisualElementScheduledItem _apperanceSchedule;

    private const float BUBBLE_DEFAULT_WIDTH = 200f;
    /// <summary>
    /// The bubble level is multiplied by this to give a horizontal pixel offset; a level of 0.5
    /// moves a marker 50 from its place.
    /// </summary>
    private float _bubbleMaxOffset = 100f;

    /// <summary>
    /// The parameterless form, used from UXML, registers the singleton and builds the circular
    /// indicators.
    /// </summary>
    public DeviceMeasurementDataUI() : this(false, false) { }

    public DeviceMeasurementDataUI(bool disableSingleton = false, bool disableCircleIndicators = false) : base()
    {
      // Each construction that does not disable this overwrites Instance, so the most recently
      // built element wins.
      if (!disableSingleton)
        Instance = this;

      pickingMode = PickingMode.Ignore;
      styleSheets.Add(Resources.Load<StyleSheet>(STYLE_RESOURCE));
      styleSheets.Add(Resources.Load<StyleSheet>("LaserPosition"));
      AddToClassList(USS.ROOT);

      var positionInfo = VisualElementTools.CreateElement(USS.POSITION_INFO);
      // When circle indicators are disabled, the crosshair is skipped and both circular indicator
      // fields stay null; BindModel checks for null before using them.
      if (!disableCircleIndicators)
        positionInfo.Add(new CrosshairIcon());
      positionInfo.Add(CreateDeviceLabel(VlDeviceType.Vls));
      positionInfo.Add(CreateDeviceLabel(VlDeviceType.Vlm));

      _deviceAngleS = new Label("0.0°")
      {
        style =
        {
          left = 10f
        }
      };
      _deviceAngleS.AddToClassList(USS.DEVICE_ANGLE);

      _deviceAngleM = new Label("0.0°")
      {
        style =
        {
          right = 10f
        }
      };
      _deviceAngleM.AddToClassList(USS.DEVICE_ANGLE);

      if (!disableCircleIndicators)
      {
        _indicatorCircularS = new DeviceIndicatorCircular()
        {
          Size = 80f,
          Type = VlDeviceType.Vls,
          TriangleSize = 11,
          TriangleOffset = -5,
        };

        _indicatorCircularM = new DeviceIndicatorCircular()
        {
          Size = 80f,
          Type = VlDeviceType.Vlm,
          TriangleSize = 11,
          TriangleOffset = -5,
        };
      }

      // The track also serves as the parent of both markers, so their translate offsets move them
      // along it.
      var bubble = VisualElementTools.CreateElement<BubbleTrack>(new BubbleTrack(), USS.BUBBLE);
      _bubbleIndicatorS = VisualElementTools.CreateElement(new Label("S")
      {
        style =
        {
          backgroundColor = DeviceIndicatorCircular.COLOR_S
        },
        pickingMode = PickingMode.Ignore,
        usageHints = UsageHints.GroupTransform
      }, USS.BUBBLE_INDICATOR);
      // The negative left margin of half the 22 width centers the M marker on its offset.
      _bubbleIndicatorM = VisualElementTools.CreateElement(new Label("M")
      {
        style =
        {
          width = 22f,
          height = 22f,
          marginLeft = -11f,
          backgroundColor = DeviceIndicatorCircular.COLOR_M
        },
        pickingMode = PickingMode.Ignore,
        usageHints = UsageHints.GroupTransform
      }, USS.BUBBLE_INDICATOR);
      _bubbleContainer = bubble;
      _bubbleContainer.Add(_bubbleIndicatorS);
      _bubbleContainer.Add(_bubbleIndicatorM);

      if (!disableCircleIndicators)
      {
        positionInfo.Add(_indicatorCircularS);
        positionInfo.Add(_indicatorCircularM);
      }
      positionInfo.Add(_deviceAngleS);
      positionInfo.Add(_deviceAngleM);
      // The bubble track is added last, so it renders over the earlier children.
      positionInfo.Add(bubble);

      _laserPositionS = new LaserPosition(0f, VlDeviceType.Vls);
      _laserPositionM = new LaserPosition(0f, VlDeviceType.Vlm);
      Add(positionInfo);
      Add(_laserPositionS);
      Add(_laserPositionM);
    }

    public static Label CreateDeviceLabel(VlDeviceType type)
    {
      var label = new Label();
      label.AddToClassList(USS.DEVICE_LABEL);
      if (type == VlDeviceType.Vlm)
      {
        label.text = "M";
        label.style.right = 10f;
      }
      else
      {
        label.text = "S";
        label.style.left = 10f;
      }
      return label;
    }

    public void Show()
    {
      BindModel();

      // Pausing any pending callback keeps an earlier Hide from setting display to None after this
      // Show.
      _apperanceSchedule?.Pause();
      _apperanceSchedule = null;

      style.display = DisplayStyle.Flex;
      // The 10 ms delay applies translate and opacity after the display change has taken effect.
      _apperanceSchedule = schedule.Execute(ApplyShowStyles).StartingIn(10);
    }

    public void Hide()
    {
      UnBindModel();

      _apperanceSchedule?.Pause();
      _apperanceSchedule = null;

      ApplyHideStyles();
      // The element stays in layout for 350 ms after the hidden styles apply, then its display is
      // set to None.
      _apperanceSchedule = schedule.Execute(() => style.display = DisplayStyle.None).StartingIn(350);
    }

    private void ApplyShowStyles()
    {
      style.translate = new StyleTranslate(new Translate(new Length(0), 0));
      style.opacity = 1f;
      // The reference is cleared once the callback runs, so a later Pause has nothing stale to act
      // on.
      _apperanceSchedule = null;
    }

    private void ApplyHideStyles()
    {
      style.translate = new StyleTranslate(new Translate(new Length(0), -200));
      style.opacity = 0f;
      _apperanceSchedule = null;
    }

    /// <summary>
    /// Follows both units: angle labels, circular indicators, bubble levels and laser positions.
    /// </summary>
    public void BindModel()
    {
      // Unbinding first means repeated Show calls leave only one live reaction.
      UnBindModel();

      var devices = Devices.Instance;
      // The UniMob reaction re-runs its body whenever the observable values it reads change, and
      // it is tied to the devices' lifetime.
      var reaction = Atom.Reaction(devices.Lifetime, () =>
      {
        var angleS = (float)devices.VLS.Angle;
        var angleM = (float)devices.VLM.Angle;
        // F1 with the invariant culture turns 12.345 into "12.3°" and always uses a dot as the
        // decimal separator.
        _deviceAngleS.text = angleS.ToString("F1", CultureInfo.InvariantCulture) + "°";
        _deviceAngleM.text = angleM.ToString("F1", CultureInfo.InvariantCulture) + "°";
        if (_indicatorCircularS != null)
          _indicatorCircularS.Angle = angleS;
        if (_indicatorCircularM != null)
          _indicatorCircularM.Angle = angleM;
        UpdateBubbleIndicators(DevicesRotationValidator.Instance, angleS, angleM);

        _laserPositionS.Quality = devices.VLS.LaserQuality;
        _laserPositionS.Value = (float)devices.VLS.LaserValue;
        _laserPositionM.Quality = devices.VLM.LaserQuality;
        _laserPositionM.Value = (float)devices.VLM.LaserValue;
      });
      // Keeping Deactivate lets UnBindModel stop the updates.
      _unBind = reaction.Deactivate;
    }

    public void UnBindModel()
    {
      _unBind?.Invoke();
      _unBind = null;
    }

    private void UpdateBubbleIndicators(DevicesRotationValidator rotationValidator, float angleS, float angleM)
    {
      // The validator turns the two angles into levels, and each level is scaled by
      // _bubbleMaxOffset into a translate in pixels.
      var (offsetS, offsetM) = rotationValidator.GetBubbleLevels(angleS, angleM);
      SetIndicatorOffset(_bubbleIndicatorS, offsetS * _bubbleMaxOffset);
      SetIndicatorOffset(_bubbleIndicatorM, offsetM * _bubbleMaxOffset);
    }

    private static void SetIndicatorOffset(VisualElement indicator, float offset)
    {
      if (indicator == null)
        return;

      indicator.style.translate = new StyleTranslate(new Translate(new Length(offset), 0));
    }

    /// <summary>
    /// These class names tie the elements to the loaded stylesheets.
    /// </summary>
    private static class USS
    {
      public const string ROOT = "root";
      public const string DEVICE_LABEL = "device-label";
      public const string POSITION_INFO = "position-info";
      public const string DEVICE_ANGLE = "device-angle";
      public const string BUBBLE = "bubble";
      public const string BUBBLE_INDICATOR = "bubble__indicator";
    }
  }
}
