/*
 * Fills the element by cloning the "MeasuringInformation" template from Resources. The asset is
 * loaded on first construction and cached in a static field that all instances share.
 */
using PrimeTween;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;
using UI.Widgets;
using Libraries.TelmeZaAlgorithms;
using Models;
using API;

namespace APP.BasicAlignment.Views.MeasuringInformation
{
  [UxmlElement]
  public partial class MeasuringInformationUI : VisualElement
  {
    private static VisualTreeAsset TEMPLATE;

    private const string TEMPLATE_PATH = "MeasuringInformation";

    public MeasuringInformationUI() : base()
    {
      if (TEMPLATE == null)
        TEMPLATE = Resources.Load<VisualTreeAsset>(TEMPLATE_PATH);

      TEMPLATE.CloneTree(this);
    }
  }
}
