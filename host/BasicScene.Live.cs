using Cinemachine;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>The layer the soft foot feet's colliders are on (the screen raycasts only that layer).</summary>
        private const int FeetCorrectionLayer = 9;

        /// <summary>
        /// What live alignment, soft foot, thermal growth and shaft runout hold: the camera's blend events,
        /// the document's breakpoints and blurred backdrop, the heads' pointer materials, the four soft foot
        /// markers (the name's first digit is the foot index) under the soft foot views, the demo dial
        /// indicator's range, the stand's machine pictures and its six shaft runout anchors, in
        /// ShaftRunoutField order.
        /// </summary>
        static partial void AddLiveViews(SceneBuilder scene, GameObject views)
        {
            var root = views.transform.parent;
            var camera = root.Find("Main Camera");
            if (camera != null) camera.gameObject.AddComponent(SceneBuilder.TypeOf("Libraries.Cinemachine.CameraBrainEvents"));

            // The document's breakpoints (none: the screen is never "mobile"); result cards read them.
            var document = root.Find("UIDocument");
            var breakpointsType = SceneBuilder.TypeOf("Libraries.UIToolkit.ResponsiveBreakpoints");
            if (document != null && breakpointsType != null)
            {
                var breakpoints = document.gameObject.AddComponent(breakpointsType);
                SceneBuilder.Set(breakpoints, "_breakpoints", System.Array.CreateInstance(breakpointsType.GetNestedType("Breakpoint", System.Reflection.BindingFlags.NonPublic), 0));
            }

            // The blurred backdrop the thermal growth and measuring overlays fade in (one per main document).
            if (document != null)
            {
                EngineLoop.Post(() =>
                {
                    var app = document.GetComponent<UIDocument>()?.rootVisualElement?.Q("app");
                    if (app != null && app.Q<BlurredOverlay>() == null) app.Add(new BlurredOverlay());
                });
            }

            // The heads' pointer meshes carry a material (their colour and alpha fade as the heads turn).
            foreach (var pointer in new[] { "pointerHeadM", "pointerOppositeHeadM", "pointerHeadS", "pointerOppositeHeadS" })
            {
                var mesh = views.transform.Find(pointer)?.GetChild(0)?.GetComponent<MeshRenderer>();
                if (mesh != null && mesh.sharedMaterial == null) mesh.sharedMaterial = new Material((Shader)null);
            }

            var softFootScreen = root.Find("ScreenManager")?.Find("SoftFootScreen");
            var screen = softFootScreen != null ? SceneBuilder.Get(softFootScreen.gameObject, "APP.BasicAlignment.Screens.SoftFoot.SoftFootScreen") : null;
            var feetType = SceneBuilder.TypeOf("APP.BasicAlignment.Screens.SoftFoot.Views.FeetCorrection");
            if (screen != null && feetType != null)
            {
                var softFootViews = scene.Add("SoftFootViews", views.transform);
                softFootViews.SetActive(false);
                var feet = System.Array.CreateInstance(feetType, 4);
                for (var i = 0; i < feet.Length; i++)
                {
                    var foot = scene.Add(i + "FootCorrection", softFootViews.transform, "UnityEngine.BoxCollider");
                    foot.layer = FeetCorrectionLayer;
                    foot.transform.localPosition = new Vector3(i < 2 ? -1f : 1f, 0f, i % 2 == 0 ? -0.5f : 0.5f);
                    var field = scene.Add("Field", foot.transform, "UnityEngine.SpriteRenderer");
                    var icon = scene.Add("Icon", field.transform, "UnityEngine.SpriteRenderer");
                    var border = scene.Add("Border", field.transform, "UnityEngine.SpriteRenderer");
                    var value = scene.Add("Value", field.transform, "TMPro.TextMeshPro");
                    var cam = scene.Add("FootCamera", foot.transform, "Cinemachine.CinemachineVirtualCamera");
                    var marker = foot.AddComponent(feetType);
                    SceneBuilder.Set(marker, "_field", field.transform);
                    SceneBuilder.Set(marker, "_fieldSprite", field.GetComponent<SpriteRenderer>());
                    SceneBuilder.Set(marker, "_icon", icon.GetComponent<SpriteRenderer>());
                    SceneBuilder.Set(marker, "_border", border.GetComponent<SpriteRenderer>());
                    SceneBuilder.Set(marker, "_value", value.GetComponent<TextMeshPro>());
                    SceneBuilder.Set(marker, "_cam", Idle(cam));
                    feet.SetValue(marker, i);
                }
                SceneBuilder.Set(screen, "_views", softFootViews);
                SceneBuilder.Set(screen, "_feetCorrections", feet);
                SceneBuilder.Set(screen, "_layerFeetCorrection", new LayerMask { value = 1 << FeetCorrectionLayer });
            }

            // The simulated dial indicator reads a random value within ±0.05 mm, so a runout turn has a spread.
            var mock = System.Array.Find(root.GetComponentsInChildren<Component>(true), c => c.GetType().FullName == "Models.MockDevices");
            SceneBuilder.Set(mock, "_randomDialIndicatorMin", -0.05f);
            SceneBuilder.Set(mock, "_randomDialIndicatorMax", 0.05f);
            SceneBuilder.Set(mock, "_useRandomDialIndicatorValue", true);

            var stand = SceneBuilder.Get(views, "Views.MeasuringStandView.MeasuringStandView");
            if (stand != null)
            {
                // The machine pictures the live and thermal growth drawings use (blank art), where the stand has none.
                foreach (var picture in new[] { "_verticalSpriteS", "_verticalSpriteM", "_verticalSpacerShaftSprite",
                             "_horizontalSpriteS", "_horizontalSpriteM", "_horizontalSpacerShaftSprite" })
                {
                    var field = stand.GetType().GetField(picture, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (field?.GetValue(stand) == null) SceneBuilder.Set(stand, picture, Sprite.Create(new Texture2D(2, 1), new Rect(0, 0, 2, 1), Vector2.zero));
                }

                var runout = stand.GetType().GetProperty("ShaftRunoutControl")?.GetValue(stand);
                var anchors = new Transform[6];
                for (var i = 0; i < anchors.Length; i++)
                {
                    anchors[i] = scene.Add("ShaftRunoutAnchor" + i, views.transform).transform;
                    anchors[i].position = new Vector3(i < 3 ? 1f : -1f, 0.5f - 0.5f * (i % 3), 0f);
                }
                SceneBuilder.Set(runout, "_anchors", anchors);
            }
        }
    }
}
