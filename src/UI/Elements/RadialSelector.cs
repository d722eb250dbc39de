/*
 * Builds a toggle button that fans a set of option buttons out along an arc around itself and
 * collapses them back onto its center. The option buttons are created once from the constructor's
 * array. The sizes of the options and of the indicator are read from resolved styles 100 ms later,
 * and ShowOptions and HideOptions position every option from those sizes. Clicking an option marks
 * it selected, calls the change callback and swaps the indicator's icon after a 400 ms hide.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
	[UxmlElement]
	public partial class RadialSelector : CustomVisualElement
	{
		/// <summary>
		/// One option button; Disabled is passed to the button inverted, as its enabled flag, and
		/// Icon also appears on the indicator while that option is selected.
		/// </summary>
		public struct Option
		{
			public string Label;
			public string Icon;
			public bool Disabled;

			public Option(string label, string icon, bool disabled = false)
			{
				Label = label;
				Icon = icon;
				Disabled = disabled;
			}
		}

		private const string StyleResource = "RadialSelector";
		private const string USSRadialSelector = "radial-selector";
		private const string USSIndicator = "radial-selector__indicator";
		private const string USSOption = "radial-selector__option";
		private const string USSRadialSelectorActive = "radial-selector--active";
		private const string USSIndicatorHidden = "radial-selector__indicator--hidden";
		private const string USSOptionSelected = "radial-selector__option--selected";

		private RoundButton? _indicator;

		private VisualElement _optionsContainer;
		private (float, float) _optionSize;
		private (float, float) _indicatorSize;

		private Option[] _options;
		private Action<int> _onChange;
		/// <summary>
		/// Number of angular steps the arc span is split into; -1 means one fewer than the option
		/// count, so the first and last options sit at the two ends of the span.
		/// </summary>
		private int _optionAngularSpacing;

		private bool _isActive;
		private int _selected;

		public RadialSelector()
			: this("", Array.Empty<Option>(), _ => Debug.Log("onChange"))
		{
		}

		/// <summary>
		/// When options exist, selected must index into them, because it marks the initial option
		/// and picks the indicator's first icon.
		/// </summary>
		public RadialSelector(string label, Option[] options, Action<int> onChange, int selected = 0,
			string className = null, bool isActive = false, int optionAngularSpacing = -1,
			string styleRes = StyleResource) : base(styleRes)
		{
			AddToClassList(USSRadialSelector);
			if (!String.IsNullOrEmpty(className))
			{
				AddToClassList(className);
			}

			_options = options;
			_onChange = onChange;
			_selected = selected;

			InitializeOptions();
			InitializeIndicator(label);

			// Assigned before SetActive, so an initially active selector lays out its ring with the
			// requested spacing, and the first layout is cached.
			_optionAngularSpacing = optionAngularSpacing;

			SetActive(isActive);
		}

		public void SetActive(bool isActive)
		{
			// Because _isActive starts false, constructing with isActive false returns here and
			// leaves the options untranslated instead of collapsed.
			if (_isActive == isActive)
			{
				return;
			}

			if (isActive)
			{
				ShowOptions();
			}
			else
			{
				HideOptions();
			}

			_isActive = isActive;
		}

		private void ChangeSelected(int selected)
		{
			if (selected == _selected)
			{
				return;
			}

			ChangeActiveOption(_selected, selected);
			_selected = selected;

			_onChange?.Invoke(selected);
			// The indicator hides at once, and 400 ms later it takes the icon of the new option
			// and shows again.
			_indicator.AddToClassList(USSIndicatorHidden);

			schedule.Execute(() =>
			{
				_indicator.ChangeIcon(_options[selected].Icon);
				_indicator.RemoveFromClassList(USSIndicatorHidden);
			}).StartingIn(400);
		}

		private void ChangeActiveOption(int prevSelected, int selected)
		{
			// Removing before adding means passing the same index twice, as InitializeOptions
			// does, still leaves that option marked selected.
			_optionsContainer[prevSelected].RemoveFromClassList(USSOptionSelected);
			_optionsContainer[selected].AddToClassList(USSOptionSelected);
		}

		private void InitializeIndicator(string label = "")
		{
			// With no options, the indicator gets an empty icon instead of indexing into the empty
			// array.
			_indicator = new RoundButton(() => SetActive(!_isActive), label, null,
				RoundButton.Color.Blue, RoundButton.Size.M, true, _options.Length > 0 ? _options[_selected].Icon : "");

			_indicator.AddToClassList(USSIndicator);
			Add(_indicator);
		}

		private void InitializeOptions()
		{
			_optionsContainer = new VisualElement();

			for (int i = 0; i < _options.Length; i++)
			{
				// Copied on each pass because a for loop variable is shared by all closures;
				// capturing i would make every button select the final value.
				int index = i;
				Option option = _options[i];
				RoundButton optionButton = new RoundButton(() => ChangeSelected(index),
					option.Label,
					USSOption, RoundButton.Color.Gray, RoundButton.Size.S,
					!option.Disabled, option.Icon);

				_optionsContainer.Add(optionButton);
				// Staggers the transitions by 80 ms per index, so the fourth option (i = 3) starts
				// 0.24 s after the first.
				optionButton.style.transitionDelay = new List<TimeValue>(new[] { new TimeValue(0.08f * i) });
			}

			// Waits 100 ms so that layout has resolved the sizes; the last option's size is used
			// for every option.
			schedule.Execute(() =>
			{
				if (_options.Length == 0)
				{
					return;
				}

				var lastOptionStyle = _optionsContainer.ElementAt(_options.Length - 1).resolvedStyle;
				_optionSize.Item1 = lastOptionStyle.width;
				_optionSize.Item2 = lastOptionStyle.height;
				var indicatorStyle = _indicator!.resolvedStyle;
				_indicatorSize.Item1 = indicatorStyle.width;
				_indicatorSize.Item2 = indicatorStyle.height;
			}).StartingIn(100);

			if (_options.Length > 0)
			{
				ChangeActiveOption(_selected, _selected);
			}
			Add(_optionsContainer);
		}

		private void HideOptions()
		{
			RemoveFromClassList(USSRadialSelectorActive);
			for (int i = 0; i < _options.Length; i++)
			{
				// Centers each option on the indicator: with an indicator 80 wide and options 40
				// wide, the x offset is 80/2 - 40/2 = 20.
				_optionsContainer[i].style.translate = new StyleTranslate(new Translate(
					new Length(_indicatorSize.Item1 / 2 - _optionSize.Item1 / 2),
					new Length(_indicatorSize.Item2 / 2 - _optionSize.Item2 / 2)
				));
			}
		}

		private void ShowOptions()
		{
			AddToClassList(USSRadialSelectorActive);
			var positions = CalculateCirclePositionOptions();
			for (int i = 0; i < positions.Length; i++)
			{
				(float x, float y) = positions[i];
				var option = _optionsContainer[i];
				option[0][0].MarkDirtyRepaint();
				option[1].MarkDirtyRepaint();

				option.style.translate = new StyleTranslate(
					new Translate(new Length(x), new Length(y))
				);
			}
		}

		private (float, float)[] _circlePositionOptions;

		private (float, float)[] CalculateCirclePositionOptions()
		{
			// Computed on the first show and reused afterwards, so size changes after that point
			// do not move the options.
			if (_circlePositionOptions != null)
			{
				return _circlePositionOptions;
			}

			float surroundingRadius = _indicatorSize.Item1 * 0.90f;
			float startingRadians = -2.3212879f;
			// The step between options in radians is the span constant divided by the step count;
			// five options with spacing -1 give span / 4.
			float endingRadians = 2.5132742f / (_optionAngularSpacing != -1
				? _optionAngularSpacing
				: _options.Length - 1);

			float localCenterX = _indicator!.resolvedStyle.left + _indicatorSize.Item1 / 2;
			float localCenterY = _indicator!.resolvedStyle.top + _indicatorSize.Item2 / 2;

			var positions = new (float, float)[_options.Length];

			for (int i = 0; i < _options.Length; i++)
			{
				float radians = startingRadians + i * endingRadians;
				// Subtracting half the option size puts the option's center on a circle whose
				// radius is 0.9 of the indicator width.
				float x = localCenterX + (Mathf.Cos(radians) * surroundingRadius) - (_optionSize.Item1 / 2);
				float y = localCenterY + (Mathf.Sin(radians) * surroundingRadius) - (_optionSize.Item2 / 2);
				positions[i] = (x, y);
			}

			_circlePositionOptions = positions;

			return positions;
		}
	}
}
