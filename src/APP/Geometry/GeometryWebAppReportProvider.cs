/*
 * Builds the geometry report sent to the web app and captures the result screen image it refers
 * to. GetReportDataJSON reads the current setup, tolerance, result and device singletons into an
 * anonymous object; the image is named in it only if the file already exists, so CreateResultImage
 * has to finish first for the report to include it.
 */
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Cinemachine;
using UnityEngine;
using APP.Geometry.Models;
using APP.Geometry.Screens;
using APP.Geometry.Screens.Result;
using APP.Geometry.UI;

namespace APP.Geometry
{
	public class GeometryWebAppReportProvider : WebAppReportProvider
	{
		private const string ResultImageFileName = "geometry-result.jpg";
		private static string ResultImagePath => Path.Combine(Application.persistentDataPath, ResultImageFileName);

		public override string GetReportDataJSON()
		{
			var setup = SetupModel.Instance;
			var measurement = MeasurementModel.Instance;
			var result = ResultModel.Instance;
			var tolerance = Models.ToleranceModel.Instance.Current;
			var flatness = result.Result;
			var isFlange = setup.Type == SetupModel.MeasurementType.Flange;

			// A grid with N points per side has N - 1 intervals, so 4 points send the first 3
			// dimensions; Math.Max keeps a zero length from asking Take for a negative count.
			// Flange setups send circle diameters instead and empty interval arrays.
			float[] horizontalIntervals = isFlange
				? Array.Empty<float>()
				: setup.HorizontalDimensions.Take(Math.Max(0, setup.HorizontalLength - 1)).ToArray();
			float[] verticalIntervals = isFlange
				? Array.Empty<float>()
				: setup.VerticalDimensions.Take(Math.Max(0, setup.VerticalLength - 1)).ToArray();
			float[] circleDiameters = isFlange
				? setup.MeasurementCircleDiameters.Take(Math.Max(0, setup.MeasurementCircleCount)).ToArray()
				: Array.Empty<float>();

			var data = new
			{
				reportType = "ReportGeometry",
				deviceName = Devices.Instance.CurrentDevice != null ? Devices.Instance.CurrentDevice.FormattedAddress : "", // отображаемое имя устройства
				tolerance = new
				{
					excellent = tolerance.Excellent,       // порог «Excellent»
					acceptable = tolerance.Acceptable       // порог «Acceptable»
				},
				language = I18n.Language.Get().ToString(),       // текущий язык
				translations = I18n.Current.report, // словарь переводов
				measurementMode = setup.IsStraightnessMode ? "Straightness" : "Flatness",
				setupType = setup.Type.ToString(),
				unit = Settings.Instance.UnitType.ToString(),
				dimensions = new
				{
					horizontalIntervals,
					verticalIntervals,
				},
				circleDiametersMillimeter = circleDiameters,
				pointNames = CreatePointNames(setup.HorizontalLength, setup.VerticalLength),
				residuals = flatness.Residuals, // (eSi) из Result
				serialNumber = Devices.Instance.CurrentDevice != null ? Devices.Instance.CurrentDevice.FormattedAddress : "",
				resultImage = File.Exists(ResultImagePath) ? ResultImageFileName : null,
			};

			// Invariant culture keeps a decimal point, non-finite floats are written as strings,
			// and null fields such as a missing image are kept.
			return JsonConvert.SerializeObject(data, new JsonSerializerSettings
			{
				Culture = CultureInfo.InvariantCulture,
				FloatFormatHandling = FloatFormatHandling.String,
				FloatParseHandling = FloatParseHandling.Double,
				Formatting = Formatting.None,
				NullValueHandling = NullValueHandling.Include
			});
		}

		public override async UniTask CreateResultImage(CinemachineBrain brain)
		{
			var screenManager = ScreenManager.Instance;
			// An inactive result screen is shown and given a frame to build before the screenshot.
			if (!screenManager.IsActive(ScreenType.Result))
			{
				screenManager.SetActive(ScreenType.Result);
				await UniTask.NextFrame();
			}

			var resultScreen = screenManager.GetScreen<ResultScreen>(ScreenType.Result);
			if (resultScreen == null)
				return;

			var hasScreenshot = await resultScreen.PrepareReportScreenshot();
			if (!hasScreenshot)
				return;

			// The screen is restored even if saving the image throws.
			try
			{
				await Libraries.Images.TakeScreenScreenshotAndSave(ResultImagePath);
			}
			finally
			{
				resultScreen.RestoreAfterReportScreenshot();
			}
		}

		private static string[,] CreatePointNames(int horizontalLength, int verticalLength)
		{
			// Rows follow the vertical length and columns the horizontal one; each name comes from
			// the (column, row) pair, and negative lengths give an empty array.
			int rows = Math.Max(0, verticalLength);
			int columns = Math.Max(0, horizontalLength);
			var names = new string[rows, columns];

			for (int row = 0; row < rows; row++)
			{
				for (int column = 0; column < columns; column++)
					names[row, column] = FlatnessView.Point.GetPointName((column, row));
			}

			return names;
		}
	}
}
