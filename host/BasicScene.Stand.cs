/*
 * Builds the measuring stand's scene objects under the given views object and wires them into the
 * fields of the stand component and of its nested camera, setup and feet parts. Everything hangs
 * on the stand component found first: without it nothing is added, and each later block reaches
 * its part through StandPart on that component. The number of cameras and dimension fields is not
 * fixed. It is read at run time from the Cameras.Type and Models.DimensionsFields enums, so adding
 * an enum member adds an object. Every virtual camera made here passes through Idle.
 */
using System;
using UnityEngine;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// The stand's parts as the scene holds them: the 3D view with its motor, one virtual camera
        /// per view type, a dimension field (label, border, close-up camera, start and end points) per
        /// dimension, the RPM and coupling labels, the label heads and the feet (bolts and shim plates).
        /// </summary>
        static partial void AddStandView(SceneBuilder scene, GameObject views)
        {
            var stand = SceneBuilder.Get(views, "Views.MeasuringStandView.MeasuringStandView");
            // With no stand component on views, no stand object is added and none of the fields
            // below are set.
            if (stand == null) return;
            var standType = stand.GetType();

            var view = scene.Add("StandModel", views.transform);
            SceneBuilder.Set(stand, "_view", view);
            SceneBuilder.Set(stand, "_motor", scene.Add("Motor", view.transform));
            var transparentMotor = scene.Add("TransparentMotor", view.transform);
            // The transparent motor is added inactive, so only the plain motor shows at first.
            transparentMotor.SetActive(false);
            SceneBuilder.Set(stand, "_transparentMotor", transparentMotor);

            // Cameras: one entry per view type, each with an orbital transposer (a drag orbits the active one).
            var cameraControl = StandPart(stand, "_cameraControl");
            // GetNestedType with a bare name finds only public nested types, so Cameras and its
            // Type and Entry must stay public for these lookups to succeed.
            var cameraType = standType.GetNestedType("Cameras").GetNestedType("Type");
            var entryType = standType.GetNestedType("Cameras").GetNestedType("Entry");
            // Enum.GetValues returns one element per member, and the Entry array is sized to
            // match. Each camera object is named "Camera" followed by the member's name.
            var types = Enum.GetValues(cameraType);
            // Array.CreateInstance builds an array typed by Entry rather than object[], so it can
            // be stored in the _cameras field.
            var entries = Array.CreateInstance(entryType, types.Length);
            for (var i = 0; i < types.Length; i++)
            {
                var type = types.GetValue(i);
                var camera = scene.Add("Camera" + type, views.transform, "Cinemachine.CinemachineVirtualCamera");
                scene.Add("Orbit", camera.transform, "Cinemachine.CinemachineOrbitalTransposer");
                // Each Entry comes from its parameterless constructor and is then filled by field
                // name: its view type, then the camera after Idle has set its priority.
                var entry = Activator.CreateInstance(entryType);
                SceneBuilder.Set(entry, "Type", type);
                SceneBuilder.Set(entry, "Camera", Idle(camera));
                entries.SetValue(entry, i);
            }
            // The finished array is assigned once, after every entry has been filled.
            SceneBuilder.Set(cameraControl, "_cameras", entries);

            // Setup labels: a dimension field per dimension, laid out along the shaft (X).
            var setup = StandPart(stand, "_setupControl");
            var setupUi = scene.Add("SetupUI", views.transform);
            SceneBuilder.Set(setup, "_ui", setupUi);
            var fieldType = SceneBuilder.TypeOf("Modules.DimensionField");
            var names = Enum.GetValues(SceneBuilder.TypeOf("Models.DimensionsFields"));
            var fields = Array.CreateInstance(fieldType, names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                var name = names.GetValue(i);
                var go = scene.Add("Field" + name, setupUi.transform, "UnityEngine.SpriteRenderer", "TMPro.TextMeshPro",
                    "Modules.DimensionField");
                // Fields step 0.1 along the shaft and sit 0.05 up. The third field (i = 2) lands
                // at (0.2, 0.05, 0) inside SetupUI.
                go.transform.localPosition = new Vector3(0.1f * i, 0.05f, 0f);
                var border = scene.Add("Border", go.transform, "UnityEngine.SpriteRenderer");
                var fieldCamera = scene.Add("Camera", go.transform, "Cinemachine.CinemachineVirtualCamera");
                var start = scene.Add("Start", go.transform);
                // Start and End sit 0.04 either side of the field and 0.05 below it, which brings
                // them back to height 0. For i = 2 they are at (0.16, 0, 0) and (0.24, 0, 0)
                // relative to SetupUI.
                start.transform.localPosition = new Vector3(-0.04f, -0.05f, 0f);
                var end = scene.Add("End", go.transform);
                end.transform.localPosition = new Vector3(0.04f, -0.05f, 0f);
                // scene.Add returns the GameObject, so the DimensionField component is fetched
                // back from it before its fields can be set.
                var field = SceneBuilder.Get(go, "Modules.DimensionField");
                SceneBuilder.Set(field, "_background", go.GetComponent<SpriteRenderer>());
                SceneBuilder.Set(field, "_text", SceneBuilder.Get(go, "TMPro.TextMeshPro"));
                SceneBuilder.Set(field, "_border", border.GetComponent<SpriteRenderer>());
                SceneBuilder.Set(field, "_camera", Idle(fieldCamera));
                // FieldName is given the enum value itself, not its name as a string.
                SceneBuilder.Set(field, "FieldName", name);
                SceneBuilder.Set(field, "DimensionStartPoint", start.transform);
                SceneBuilder.Set(field, "DimensionEndPoint", end.transform);
                fields.SetValue(field, i);
            }
            SceneBuilder.Set(setup, "_dimensionFields", fields);
            // The lines renderer is another nested part of the setup control. It draws under its
            // own DimensionLines object in SetupUI.
            SceneBuilder.Set(StandPart(setup, "_linesRenderer"), "_renderedParent", scene.Add("DimensionLines", setupUi.transform).transform);
            // The label heads go into the array in the order M, then S.
            SceneBuilder.Set(setup, "_labelHeads", new[] { scene.Add("LabelHeadM", setupUi.transform), scene.Add("LabelHeadS", setupUi.transform) });
            SceneBuilder.Set(setup, "_spacerShaftParts", new[] { scene.Add("SpacerShaft", view.transform) });
            SceneBuilder.Set(setup, "_baseBoundFeet", scene.Add("BaseBoundFeet", view.transform));
            // Each label yields three field names through lower-casing: "Rpm" sets _rpmField,
            // _rpmText and _rpmFieldExpressPosition. The position is only stored in the field; the
            // object itself stays at its default place.
            foreach (var (label, position) in new[] { ("Rpm", new Vector3(0.3f, 0.2f, 0f)), ("Coupling", new Vector3(0.2f, 0.2f, 0f)) })
            {
                var go = scene.Add(label + "Field", setupUi.transform, "TMPro.TextMeshPro");
                SceneBuilder.Set(setup, $"_{label.ToLowerInvariant()}Field", go.transform);
                SceneBuilder.Set(setup, $"_{label.ToLowerInvariant()}Text", SceneBuilder.Get(go, "TMPro.TextMeshPro"));
                SceneBuilder.Set(setup, $"_{label.ToLowerInvariant()}FieldExpressPosition", position);
            }

            // Feet: a bolt per foot for the soft foot check, a shim plate under the first and last foot.
            var feet = StandPart(stand, "_feetsControl");
            // Four bolts, Bolt0 to Bolt3, are added under the stand model, all inactive.
            var bolts = new GameObject[4];
            for (var i = 0; i < bolts.Length; i++)
            {
                bolts[i] = scene.Add("Bolt" + i, view.transform);
                bolts[i].SetActive(false);
            }
            SceneBuilder.Set(feet, "_bolts", bolts);
            foreach (var plateName in new[] { "_firstPlate", "_lastPlate" })
            {
                // plateName serves as both the feet field name and, without its underscore, the
                // object name. "_firstPlate" makes an object called firstPlate.
                var go = scene.Add(plateName.TrimStart('_'), view.transform, "Views.MeasuringStandView.PlateCorrection");
                var plate = SceneBuilder.Get(go, "Views.MeasuringStandView.PlateCorrection");
                var value = scene.Add("Value", go.transform, "TMPro.TextMeshPro", "UnityEngine.SpriteRenderer");
                SceneBuilder.Set(plate, "_field", value);
                SceneBuilder.Set(plate, "_value", SceneBuilder.Get(value, "TMPro.TextMeshPro"));
                SceneBuilder.Set(plate, "_valueBorder", value.GetComponent<SpriteRenderer>());
                SceneBuilder.Set(plate, "_plate", scene.Add("Plate", go.transform).transform);
                SceneBuilder.Set(plate, "_insidePosition", scene.Add("Inside", go.transform).transform);
                var outside = scene.Add("Outside", go.transform);
                // Inside stays at the plate object's origin, while Outside sits 0.05 along X from
                // it.
                outside.transform.localPosition = new Vector3(0.05f, 0f, 0f);
                SceneBuilder.Set(plate, "_outsidePosition", outside.transform);
                SceneBuilder.Set(plate, "_arrowPlus", scene.Add("ArrowPlus", go.transform));
                SceneBuilder.Set(plate, "_arrowMinus", scene.Add("ArrowMinus", go.transform));
                SceneBuilder.Set(feet, plateName, plate);
                // The plate is deactivated only after its children and fields are all set.
                go.SetActive(false);
            }
        }

        /// <summary>A virtual camera at priority 0: it goes live only when the stand raises it.</summary>
        private static Cinemachine.CinemachineVirtualCamera Idle(GameObject go)
        {
            // Expects the object to carry a virtual camera component. Priority 0 is set on the
            // component, and the same component is returned for storage.
            var camera = go.GetComponent<Cinemachine.CinemachineVirtualCamera>();
            camera.Priority = 0;
            return camera;
        }

        /// <summary>The value of a serialized field (a [Serializable] part of a component).</summary>
        private static object StandPart(object target, string name) =>
            target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(target);
    }
}
