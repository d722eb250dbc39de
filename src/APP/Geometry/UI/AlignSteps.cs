/*
 * Shows the four workflow steps (setup, measure, result, report) as a row of buttons, marks one as
 * active with a style class and enables them from model state. BindModel starts a reaction that
 * recomputes a four-flag tuple from the setup, measurement and result models and passes it to
 * UpdateSteps; UnBindModel stops it, and callers pair the two around the element's lifetime.
 * Clicking a step opens the matching screen, or for the report, when no such screen exists,
 * renders the result image and opens the web report.
 */
using System;
using APP.Geometry.Models;
using APP.Geometry.Screens;
using Cysharp.Threading.Tasks;
using Libraries;
using UniMob;

using UnityEngine;
using UnityEngine.UIElements;

using AlignStepsState = System.ValueTuple<bool, bool, bool, bool>;

namespace APP.Geometry.UI
{
	[UxmlElement]
	public partial class AlignSteps : VisualElement
	{
		private AlignStep _setupStep;
		private AlignStep _measureStep;
		private AlignStep _resultStep;
		private AlignStep _reportStep;
		private AlignStep currentActiveStep;
		private bool _isInteractive = true;
		private Action _unBindModel;

		private const string StyleResource = "uss/AlignStepsContainerStyle";
		private const string USSStepsContainer = "steps-container";
		private const string USSActiveStep = "active-step";

		public AlignSteps() : this(ScreenType.Setup) { }

		public AlignSteps(ScreenType activeState)
		{
			styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
			AddToClassList(USSStepsContainer);

			_setupStep = VisualElementTools.CreateElement(
				new AlignStep("buttons/Dimensions", () => SwitchTo(ScreenType.Setup), disabled: false));
			_measureStep = VisualElementTools.CreateElement(
				new AlignStep("buttons/measure-geometry", () => SwitchTo(ScreenType.Measurement), disabled: true));
			_resultStep = VisualElementTools.CreateElement(
				new AlignStep("buttons/result-geometry", () => SwitchTo(ScreenType.Result), disabled: true));
			_reportStep = VisualElementTools.CreateElement(
				new AlignStep("buttons/Report", () => SwitchTo(ScreenType.Report), disabled: true));

			Add(_setupStep);
			Add(_measureStep);
			Add(_resultStep);
			Add(_reportStep);

			SetActiveStep(activeState);

			var rightAngle = new VisualElement();
			rightAngle.AddToClassList("union-border-top-right");
			var leftAngle = new VisualElement();
			leftAngle.AddToClassList("union-border-top-left");

			_setupStep.Add(leftAngle);
			_reportStep.Add(rightAngle);

			_setupStep.style.borderBottomLeftRadius = 20f;
			_reportStep.style.borderBottomRightRadius = 20f;
			_reportStep.style.borderRightWidth = 0f;
		}

		public void SetActiveStep(ScreenType screen)
		{
			// Setup and Dimensions share one step; any other screen type throws.
			AlignStep target = screen switch
			{
				ScreenType.Setup => _setupStep,
				ScreenType.Dimensions => _setupStep,
				ScreenType.Measurement => _measureStep,
				ScreenType.Result => _resultStep,
				ScreenType.Report => _reportStep,
				_ => throw new Exception($"{screen} is not implemented in AlignStepsContainer")
			};

			// Clearing the previous step first keeps only one step marked active.
			currentActiveStep?.RemoveFromClassList(USSActiveStep);
			target.AddToClassList(USSActiveStep);
			currentActiveStep = target;
		}

		public void SetInteractiveSteps(bool isInteractive)
		{
			_isInteractive = isInteractive;
			// Reapplies the enabled states at once from the current models instead of waiting for
			// a model change.
			UpdateSteps(GetStateSteps());
		}

		public void BindModel()
		{
			// Unbinding first keeps repeated calls from leaving two reactions running.
			UnBindModel();
			_unBindModel = Atom.Reaction(
				SetupModel.Instance.Lifetime,
				GetStateSteps,
				UpdateSteps,
				null,
				true).Deactivate;
		}

		public void UnBindModel()
		{
			_unBindModel?.Invoke();
			_unBindModel = null;
		}

		private static AlignStepsState GetStateSteps()
		{
			var dimensionModel = SetupModel.Instance;
			var measurementModel = MeasurementModel.Instance;
			var resultModel = ResultModel.Instance;
			var isDimensionsFilled = dimensionModel.IsDimensionsFilled;
			var isMeasurementStarted = measurementModel.MeasuringProgress > 0f;
			// Result and report flags also require filled dimensions.
			return (
				isDimensionsFilled,
				isMeasurementStarted,
				isDimensionsFilled && measurementModel.IsResultAvailable,
				isDimensionsFilled && resultModel.Result != null
			);
		}

		private void UpdateSteps(AlignStepsState state)
		{
			// Once measuring progress is above zero every step is disabled, setup included.
			// Example: interactive, dimensions filled, no progress and no result enable only setup
			// and measure.
			var canFollowReferencedSetupActions = _isInteractive && !state.Item2;
			var enableResult = canFollowReferencedSetupActions && state.Item3;
			_setupStep.SetEnabled(canFollowReferencedSetupActions);
			_measureStep.SetEnabled(canFollowReferencedSetupActions && state.Item1);
			_resultStep.SetEnabled(enableResult);
			_reportStep.SetEnabled(canFollowReferencedSetupActions && state.Item4);
		}

		private static void SwitchTo(ScreenType screenType)
		{
			var screenManager = ScreenManager.Instance;
			// Only Report has a fallback when no screen of that type exists; other missing screens
			// are ignored.
			if (!HasScreen(screenType))
			{
				if (screenType == ScreenType.Report)
					ShowReport().Forget();

				return;
			}

			screenManager.SetActive(screenType);
		}

		private static async UniTask ShowReport()
		{
			var webApp = WebApp.Instance;
			if (webApp == null)
				return;

			await webApp.CreateResultImage();
			webApp.ShowReport();
		}

		private static bool HasScreen(ScreenType screenType)
		{
			var screenManager = ScreenManager.Instance;
			// Only direct children of the screen manager are searched.
			for (int i = 0; i < screenManager.transform.childCount; i++)
			{
				if (screenManager.transform.GetChild(i)
					.TryGetComponent(out ScreenManager<ScreenType>.Screen screen)
					&& screen.ScreenType.Equals(screenType))
					return true;
			}

			return false;
		}
	}
}
