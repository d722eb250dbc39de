/*
 * Keeps the stand's setup labels in step with the MeasurementSetup and Settings singletons. ShowUI
 * turns the labels on and fills the RPM and coupling texts. It also shows the parts tied to the
 * coupling type and the base-bound mode, then subscribes UpdateFields to dimension changes.
 * UpdateFields is the shared path after every change: it shows or hides each dimension field by
 * whether the model lists it as available, writes its formatted value and redraws the dimension
 * lines. HideUI clears the lines and hides the root object.
 */
using System;
using System.Collections.Generic;
using Models;
using Modules;
using TMPro;
using UnityEngine;

namespace Views.MeasuringStandView
{
    public partial class MeasuringStandView
    {
        /// <summary>
        /// The setup labels on the stand: one dimension field per dimension, the RPM and coupling
        /// fields, the label heads and the parts that come and go with the coupling type and the
        /// base-bound mode. Fields follow the model's available dimensions.
        /// </summary>
        [Serializable]
        public class Setup
        {
            [SerializeField]
            private GameObject _ui;

            /// <summary>
            /// Searched by FieldName; if two entries share a name, the first one wins. Null entries
            /// are skipped everywhere.
            /// </summary>
            [SerializeField]
            private DimensionField[] _dimensionFields = Array.Empty<DimensionField>();

            /// <summary>
            /// Draws the connecting lines for the field array; UpdateFields redraws them after
            /// every change, and HideUI clears them.
            /// </summary>
            [SerializeField]
            private DimensionField.DimensionFieldLinesRenderer _linesRenderer = new DimensionField.DimensionFieldLinesRenderer();

            [SerializeField]
            private GameObject[] _labelHeads = Array.Empty<GameObject>();

            [SerializeField]
            private GameObject[] _spacerShaftParts = Array.Empty<GameObject>();

            /// <summary>
            /// The stationary machine's feet, shown while the base-bound mode is on.
            /// </summary>
            [SerializeField]
            private GameObject _baseBoundFeet;

            [SerializeField]
            private Transform _rpmField;

            [SerializeField]
            private TextMeshPro _rpmText;

            [SerializeField]
            private Vector3 _rpmFieldExpressPosition;

            [SerializeField]
            private Transform _couplingField;

            [SerializeField]
            private TextMeshPro _couplingText;

            [SerializeField]
            private Vector3 _couplingFieldExpressPosition;

            public Transform RpmField => _rpmField;
            public Transform CouplingField => _couplingField;
            public Vector3 RpmFieldExpressPosition => _rpmFieldExpressPosition;
            public Vector3 CouplingFieldExpressPosition => _couplingFieldExpressPosition;
            /// <summary>
            /// Looked up again on every access, so this is null whenever the stand has no such
            /// field.
            /// </summary>
            public DimensionField CouplingToFirstFootMField => GetDimensionFieldByName(DimensionsFields.CouplingToFirstFootM);
            public DimensionField BetweenFeetMField => GetDimensionFieldByName(DimensionsFields.BetweenFeetM);

            public void ShowUI()
            {
                if (_ui)
                {
                    _ui.SetActive(true);
                }

                MeasurementSetup setup = MeasurementSetup.Instance;
                // Here the spacer-shaft parts follow the global coupling type; ChangeCouplingType
                // sets them from its argument instead.
                SetActive(_spacerShaftParts, Settings.Instance.CouplingType == CouplingType.SpacerShaft);
                SetActive(_baseBoundFeet, setup.BaseBound.CustomizationEnabled);
                SetRpmText(setup.Rpm.ToString());
                SetCouplingText(setup.FormatCoupling());
                UpdateFields();
                // From here on the labels follow the values entered or read from the units.
                setup.Dimensions.OnDimensionsChanged -= UpdateFields;
                setup.Dimensions.OnDimensionsChanged += UpdateFields;
            }

            public void HideUI()
            {
                // The dimension subscription is kept, so a dimension change while hidden still
                // runs UpdateFields, which draws the lines again.
                ClearDimensionFieldsLineRenderer();
                if (_ui)
                {
                    _ui.SetActive(false);
                }
            }

            public void ChangeCouplingType(CouplingType couplingType)
            {
                SetActive(_spacerShaftParts, couplingType == CouplingType.SpacerShaft);
                UpdateFields();
            }

            public void SetRpmText(string text)
            {
                if (_rpmText)
                {
                    _rpmText.text = text;
                }
            }

            public void SetCouplingText(string text)
            {
                if (_couplingText)
                {
                    _couplingText.text = text;
                }
            }

            public void ShowLabelHeads()
            {
                SetActive(_labelHeads, true);
            }

            public void HideLabelHeads()
            {
                SetActive(_labelHeads, false);
            }

            /// <summary>
            /// Null when the stand has no field for this dimension.
            /// </summary>
            public DimensionField GetDimensionFieldByName(DimensionsFields fieldName)
            {
                foreach (DimensionField field in _dimensionFields)
                {
                    if (field && field.FieldName == fieldName)
                    {
                        return field;
                    }
                }

                return null;
            }

            /// <summary>
            /// The model adds or removes the stationary machine's feet dimensions; the stand then
            /// shows those feet and their fields.
            /// </summary>
            public void ToggleCustomizationBaseBound(bool enabled)
            {
                // The model is changed first, so UpdateFields below sees the feet dimensions that
                // were just added or removed.
                MeasurementSetup.Instance.ToggleCustomizationBaseBound(enabled);
                SetActive(_baseBoundFeet, enabled);
                UpdateFields();
            }

            public void DrawDimensionFieldsLineRenderer()
            {
                _linesRenderer.Draw(_dimensionFields);
            }

            public void ClearDimensionFieldsLineRenderer()
            {
                _linesRenderer.Clear();
            }

            /// <summary>
            /// Shows the fields of the available dimensions with their current values, hides the
            /// rest and redraws the dimension lines.
            /// </summary>
            private void UpdateFields()
            {
                Dimensions dimensions = MeasurementSetup.Instance.Dimensions;
                List<DimensionsFields> available = dimensions.GetAvailableFields();
                foreach (DimensionField field in _dimensionFields)
                {
                    if (!field)
                    {
                        continue;
                    }

                    bool isAvailable = available.Contains(field.FieldName);
                    // Show and Hide are called only when visibility must change, so a field
                    // already in the right state is left alone.
                    if (isAvailable != field.gameObject.activeSelf)
                    {
                        if (isAvailable)
                        {
                            field.Show();
                        }
                        else
                        {
                            field.Hide();
                        }
                    }

                    if (isAvailable)
                    {
                        // Hidden fields keep their last text; only available fields get the
                        // current formatted value, and it is rewritten on every update.
                        field.SetValue(dimensions.FormatField(field.FieldName));
                    }
                }

                // Redrawn last, after every field has its final visibility and value.
                DrawDimensionFieldsLineRenderer();
            }

            private static void SetActive(GameObject[] objects, bool isActive)
            {
                foreach (GameObject obj in objects)
                {
                    SetActive(obj, isActive);
                }
            }

            private static void SetActive(GameObject obj, bool isActive)
            {
                if (obj)
                {
                    obj.SetActive(isActive);
                }
            }
        }
    }
}
