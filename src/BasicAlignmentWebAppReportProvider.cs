/*
 * Builds the JSON that the web report page renders, and captures the two result images and the
 * setup image the report shows. GetReportDataJSON reads the shared singletons for setup, settings,
 * tolerances, pre-alignment and results. It delegates the nested parts to
 * GetShaftRunoutMeasurements and GetResultData. The setup image is captured only when the key from
 * GetSetupImageHash differs from the one kept in _setupImageHash, so repeated calls with unchanged
 * dimensions and coupling do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cinemachine;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using Newtonsoft.Json;
using UnityEngine;
using Views.MeasuringStandView;

public class BasicAlignmentWebAppReportProvider : WebAppReportProvider
{
  /// <summary>
  /// Key of the last captured setup image; null until the first capture, so the first call with
  /// filled dimensions always captures.
  /// </summary>
  private string _setupImageHash;

  /// <summary>
  /// Combines the dimensions' string form with the coupling type, so a change in either one forces
  /// a new setup image.
  /// </summary>
  private string GetSetupImageHash()
  {
    return $"{MeasurementSetup.Instance.Dimensions.ToString()}-{Settings.Instance.CouplingType}";
  }

  public override string GetReportDataJSON()
  {
    var equipmentParameters = MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType);
    // An invalid base bound replaces the locked pair with (0, 1) in the report.
    if (!MeasurementSetup.Instance.BaseBound.IsValid())
      equipmentParameters.Locked = (0, 1);
    // These strings must be set before serialization because the whole I18n.Current.report object
    // is written out as messages below; setting them afterwards would send the old values.
    I18n.Current.report.FormatUnit = $"({MeasurementSetup.Instance.FormatUnits()})";
    I18n.Current.report.FormatFissure =
      $"({MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType)})";
    I18n.Current.report.ThermalGrowthHeader = I18n.Current.setup.sideBarSetup.ThermalBtn;
    I18n.Current.report.ShaftRunoutHeader = I18n.Current.setup.sideBarSetup.ShaftRunoutBtn;
    var shaftRunoutMeasurements = GetShaftRunoutMeasurements(PreAlignment.Instance.ShaftRunout);

    const Formatting DefaultFormatting = Formatting.None;
    // Invariant culture keeps decimal points the same whatever the device locale. Include keeps
    // null properties such as primary, control and graphData in the output instead of dropping
    // them. Non-finite floats are written as strings. softfoot always has four slots, with null
    // for each foot that has no value.
    return JsonConvert.SerializeObject(
      new
      {
        type = "Report",
        splitCenter = new[]
        {
          MeasuringStandView.Instance.VerticalAxisAnchor, MeasuringStandView.Instance.HorizontalAxisAnchor
        },
        anchors = new[] { Devices.Instance.VLM.FormattedAddress, Devices.Instance.VLS.FormattedAddress },
        heatGrowth = new
        {
          vm = MeasurementSetup.Instance.ThermalGrowth.VerticalOffset,
          va = MeasurementSetup.Instance.ThermalGrowth.VerticalAngle,
          hm = MeasurementSetup.Instance.ThermalGrowth.HorizontalOffset,
          ha = MeasurementSetup.Instance.ThermalGrowth.HorizontalAngle
        },
        coupling = Settings.Instance.CouplingType.ToString(),
        locked = new[] { equipmentParameters.Locked.Item1, equipmentParameters.Locked.Item2 },
        dims = new
        {
          s = MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.BetweenUnits),
          vlm = MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.CouplingToVLM),
          m1 = MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.CouplingToFirstFootM),
          m1m2 = MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.BetweenFeetM),
          shaft = MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.SpacerShaft),
          coupling = MeasurementSetup.Instance.Coupling
        },
        tolerances = new
        {
          excellentOffset = Tolerances.Instance.SelectedTolerance.ExcellentOffset,
          excellentFissure = Tolerances.Instance.SelectedTolerance.ExcellentFissure,
          acceptableOffset = Tolerances.Instance.SelectedTolerance.AcceptableOffset,
          acceptableFissure = Tolerances.Instance.SelectedTolerance.AcceptableFissure,
          rpm = MeasurementSetup.Instance.Rpm
        },
        softfoot = new object[]
        {
          PreAlignment.Instance.SoftFoot.Feet[0].HasValue
            ? PreAlignment.Instance.SoftFoot.Feet[0].Value
            : null,
          PreAlignment.Instance.SoftFoot.Feet[1].HasValue
            ? PreAlignment.Instance.SoftFoot.Feet[1].Value
            : null,
          PreAlignment.Instance.SoftFoot.Feet[2].HasValue
            ? PreAlignment.Instance.SoftFoot.Feet[2].Value
            : null,
          PreAlignment.Instance.SoftFoot.Feet[3].HasValue
            ? PreAlignment.Instance.SoftFoot.Feet[3].Value
            : null
        },
        shaftRunout = shaftRunoutMeasurements,
        primary = GetResultData(ResultsMeasurement.Instance.SelectedResultPrimary,
          ResultsMeasurement.PhaseType.Primary),
        control = GetResultData(ResultsMeasurement.Instance.SelectedResultControl,
          ResultsMeasurement.PhaseType.Control),
        language = I18n.Language.Get().ToString(),
        precision = (int)Settings.Instance.ValuesPrecision,
        messages = I18n.Current.report
      },
      new JsonSerializerSettings
      {
        Formatting = DefaultFormatting,
        Culture = System.Globalization.CultureInfo.InvariantCulture,
        NullValueHandling = NullValueHandling.Include,
        FloatFormatHandling = FloatFormatHandling.String,
        FloatParseHandling = FloatParseHandling.Double
      });
  }

  /// <summary>
  /// Walks the six runout positions and emits only those that have a value, carrying the original
  /// index so the page can place them; with values only at positions 1 and 4 the list holds two
  /// entries, index 1 and index 4. Positions and GraphData are read at indices 0 to 5.
  /// </summary>
  private static List<object> GetShaftRunoutMeasurements(Models.ShaftRunout shaftRunout)
  {
    var measurements = new List<object>(6);
    for (var i = 0; i < 6; i++)
    {
      var offset = shaftRunout.Positions[i];
      if (!offset.HasValue)
        continue;

      // A measured position may still have no graph data; it is then written as null.
      var data = shaftRunout.GraphData[i];
      measurements.Add(new
      {
        index = i,
        offset = offset.Value,
        graphData = data == null
          ? null
          : new
          {
            points = data.Points,
            sourcePointsCount = data.SourcePointsCount,
            minimum = data.Minimum,
            maximum = data.Maximum
          }
      });
    }

    return measurements;
  }

  /// <summary>
  /// Returns null when no result is selected for the phase, which makes the report's primary or
  /// control field null.
  /// </summary>
  private object GetResultData(ResultMeasurement? resultMeasurement, ResultsMeasurement.PhaseType type)
  {
    if (!resultMeasurement.HasValue)
      return null;

    var resultMeasurementValue = resultMeasurement.Value;

    var equipmentParameters = MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType);
    // Each vertical correction is negated, while the horizontal one is negated twice and keeps its
    // sign: (0.12, 0.05) becomes (-0.12, 0.05).
    var footCorrections =
      Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.CalculateAllFeetCorrections(
        resultMeasurementValue.ToMeasurementResult(), equipmentParameters).Select(
        correction => new Libraries.TelmeZaAlgorithms.FootCorrections
        {
          Vertical = correction.Vertical * -1.0,
          Horizontal = (-correction.Horizontal) * -1.0
        }).ToArray();
    var inTolerance =
      ResultsCalculationUtils.EvaluateResult(resultMeasurementValue, Tolerances.Instance.SelectedTolerance);

    // Keeps the last three sorted results of the phase (fewer if fewer exist), reduced to the six
    // offset and fissure fields.
    var lastResults = ResultsMeasurement.Instance.GetSortedResult(type).TakeLast(3).ToList()
      .Select(res => new
      {
        res.VerticalOffset, res.VerticalFissure, res.HorizontalOffset, res.HorizontalFissure,
        res.VerticalFissureSpacerShaft, res.HorizontalFissureSpacerShaft
      }).ToList();

    // Stays null unless GOST tolerances are selected, so every other tolerance type sends
    // gostAccuracy as null.
    object gostAccuracy = null;
    if (Tolerances.Instance.SelectedToleranceType == Tolerances.ToleranceType.GOST)
    {
      var selectedAccuracy = Tolerances.Instance.SelectedAccuracyGOST;
      (bool achieved, ToleranceGOST.Accuracy achievedAccuracy) =
        ToleranceGOST.CalcAchievedAccuracy(resultMeasurementValue, selectedAccuracy, MeasurementSetup.Instance.Rpm,
          Settings.Instance.UnitType, Settings.Instance.CouplingType == CouplingType.SpacerShaft);
      gostAccuracy = new
      {
        max = (int)selectedAccuracy,
        achieved = (int)achievedAccuracy,
        tolerance = achieved
      };
    }

    // calc holds vertical values and calc2 horizontal ones, each pairing the int tolerance grade
    // with the measured value. cl takes the first LengthS corrections and cr the rest; with
    // LengthS 2 and four corrections, cl gets indices 0 and 1 and cr gets 2 and 3.
    return new
    {
      calc = new
      {
        offset = new
        {
          accordingTolerances = (int)inTolerance.VerticalOffset,
          measurements = resultMeasurementValue.VerticalOffset
        },
        fissure = new
        {
          accordingTolerances = (int)inTolerance.VerticalFissure,
          measurements = resultMeasurementValue.VerticalFissure
        },
        fissureSpacerShaft = new
        {
          accordingTolerances = (int)inTolerance.VerticalFissureSpacerShaft,
          measurements = resultMeasurementValue.VerticalFissureSpacerShaft
        }
      },
      calc2 = new
      {
        offset = new
        {
          accordingTolerances = (int)inTolerance.HorizontalOffset,
          measurements = resultMeasurementValue.HorizontalOffset
        },
        fissure = new
        {
          accordingTolerances = (int)inTolerance.HorizontalFissure,
          measurements = resultMeasurementValue.HorizontalFissure
        },
        fissureSpacerShaft = new
        {
          accordingTolerances = (int)inTolerance.HorizontalFissureSpacerShaft,
          measurements = resultMeasurementValue.HorizontalFissureSpacerShaft
        }
      },
      cl = footCorrections.Take(MeasurementSetup.Instance.Dimensions.LengthS),
      cr = footCorrections.Skip(MeasurementSetup.Instance.Dimensions.LengthS),
      lastResults,
      gostAccuracy
    };
  }

  /// <summary>
  /// With spacer shaft coupling, the spacer shaft sprite goes between the S and M sprites, giving
  /// three images per axis instead of two.
  /// </summary>
  public override async UniTask CreateResultImage(CinemachineBrain brain)
  {
    Sprite[] verticalSprites;
    Sprite[] horizontalSprites;
    if (Settings.Instance.CouplingType != CouplingType.SpacerShaft)
    {
      horizontalSprites = new[]
      {
        MeasuringStandView.Instance.HorizontalSpriteS, MeasuringStandView.Instance.HorizontalSpriteM
      };
      verticalSprites = new[]
      {
        MeasuringStandView.Instance.VerticalSpriteS, MeasuringStandView.Instance.VerticalSpriteM
      };
    }
    else
    {
      horizontalSprites = new[]
      {
        MeasuringStandView.Instance.HorizontalSpriteS, MeasuringStandView.Instance.HorizontalSpacerShaftSprite,
        MeasuringStandView.Instance.HorizontalSpriteM
      };
      verticalSprites = new[]
      {
        MeasuringStandView.Instance.VerticalSpriteS, MeasuringStandView.Instance.VerticalSpacerShaftSprite,
        MeasuringStandView.Instance.VerticalSpriteM
      };
    }

    Images.MergeAndSave(horizontalSprites, Path.Combine(Application.persistentDataPath, "horizontal-result.jpg"),
      0.2f);
    // Waiting a frame between the two merges keeps both from running in the same frame.
    await UniTask.NextFrame();
    Images.MergeAndSave(verticalSprites, Path.Combine(Application.persistentDataPath, "vertical-result.jpg"),
      0.2f);
  }

  public override async UniTask CreateSetupImage(CinemachineBrain brain)
  {
    var settingsHash = GetSetupImageHash();
    if (MeasurementSetup.Instance.Dimensions.IsFilled() == false || _setupImageHash == settingsHash)
      return;
    // Stored before capturing, so a second call made while this one is still waiting returns at
    // once.
    _setupImageHash = settingsHash;
    MeasuringStandView.Instance.CameraControl.RotateToSideView(true);
    await UniTask.Delay(50, delayTiming: PlayerLoopTiming.Update);
    // Stops waiting once the blend is gone, complete or above 95 percent weight, or the user has
    // left the setup screen.
    await UniTask.WaitUntil(() =>
      {
        CinemachineBlend activeBlend = brain.ActiveBlend;
        return activeBlend == null || activeBlend.IsComplete || activeBlend.BlendWeight > 0.95f ||
               APP.BasicAlignment.Screens.ScreenManager.Instance.CurrentState !=
               APP.BasicAlignment.Screens.ScreenManager.Instance.SetupScreen;
      },
      PlayerLoopTiming.Update);
    // Height follows the screen aspect ratio: on 1920x1080 the ratio is about 1.778, so height is
    // 562, zoomHeight is 505, and the zoom rectangle starts at x = (1000 - 800) / 2 + 40 = 140.
    var imageToScreenRatio = (float)Screen.width / Screen.height;

    var width = 1000;
    var height = (int)(width / imageToScreenRatio);
    var zoomWidth = 800;
    var zoomHeight = (int)(height * 0.9f);
    var zoomRect = new Rect((width - zoomWidth) / 2 + 40, 0, zoomWidth, zoomHeight);
    await Images.TakeScreenshotAndSave(Camera.main, Path.Combine(Application.persistentDataPath, "setup.jpg"),
      width, height, zoomRect);
    MeasuringStandView.Instance.CameraControl.RotateToPresentationView(false);
    await UniTask.Delay(1000, delayTiming: PlayerLoopTiming.Update);
  }
}
