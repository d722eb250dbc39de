/*
 * Assembles the BasicAlignment scene one object at a time through a SceneBuilder. It registers a
 * placeholder sprite atlas, adds the components named by type-name strings, fetches them back with
 * SceneBuilder.Get and sets their fields by name. Most of that wiring is skipped when a lookup
 * gives null. The stand, measuring and live builders run after Views and the heads exist. Names
 * the builder could not resolve are logged from scene.Missing, and scene.Activate runs only after
 * every field has been set.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// The BasicAlignment scene: Bootstrap first (it initialises services, models and controllers),
        /// the main UI document, the screen manager with every screen, the models, the UI controllers,
        /// the web app and the 3D views; MockDevices holds the two simulated units for demo mode.
        /// </summary>
        private static void BuildBasic()
        {
            var scene = new SceneBuilder("BasicAlignment");
            // The RPM and coupling button icons: an atlas of two (blank) sprites.
            var blank = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            // The atlas is registered before any scene object is added. Both of its entries are
            // the same 1×1 sprite.
            Resources.Registered["buttons/RpmCoupling"] = new UnityEngine.U2D.SpriteAtlas(blank, blank);
            var bootstrap = scene.Add("Bootstrap", "APP.BasicAlignment.Bootstrap");
            var ui = scene.Add("UIDocument", "UnityEngine.UIElements.UIDocument");
            ui.GetComponent<UIDocument>().visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/BasicAlignment");

            var screens = scene.Add("ScreenManager", "APP.BasicAlignment.Screens.ScreenManager");
            (string type, string step)[] screenTypes =
            {
                ("APP.BasicAlignment.Screens.Home.HomeScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.Setup.SetupScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.DimensionsScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.CouplingScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.RpmScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.Tolerances.TolerancesScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.ThermalGrowth.ThermalGrowthScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.SoftFoot.SoftFootScreen", "SETUP"),
                ("APP.BasicAlignment.Modules.ShaftRunout.ShaftRunoutScreen", "SETUP"),
                ("APP.BasicAlignment.Screens.Measurements.MeasurementScreen", "MEASURE"),
                ("APP.BasicAlignment.Screens.Results.ResultsScreen", "RESULTS"),
                ("APP.BasicAlignment.Screens.Live.LiveScreen", "LIVE"),
                ("APP.BasicAlignment.Screens.ReportScreen", "RESULTS"),
                ("APP.BasicAlignment.Express.ExpressSetupScreen", "SETUP"),
            };
            foreach (var (type, step) in screenTypes)
            {
                // Each screen object takes the part of its type name after the last dot:
                // "APP.BasicAlignment.Screens.RpmScreen" gives RpmScreen.
                var screen = scene.Add(type.Substring(type.LastIndexOf('.') + 1), screens.transform, type);
                var component = SceneBuilder.Get(screen, type);
                // When the type cannot be found, the object still exists but none of its fields
                // are set.
                if (component == null) continue;
                // _step groups the screens into SETUP, MEASURE, RESULTS and LIVE, and ReportScreen
                // shares RESULTS with ResultsScreen.
                SceneBuilder.Set(component, "_step", step);
                if (type.EndsWith("HomeScreen")) SceneBuilder.Set(component, "_disableOnEnter", new GameObject[0]);
                // Express setup is the only screen whose object starts inactive.
                if (type.EndsWith("ExpressSetupScreen")) screen.SetActive(false);
            }
            var manager = SceneBuilder.Get(screens, "APP.BasicAlignment.Screens.ScreenManager");
            if (manager != null)
            {
                // GetChild(0) and GetChild(1) rely on the screens being the manager's first
                // children, in screenTypes order. That makes child 0 Home, the initial state, and
                // child 1 Setup. Reordering the list changes both.
                SceneBuilder.Set(manager, "initialState", SceneBuilder.Get(screens.transform.GetChild(0).gameObject, screenTypes[0].type));
                SceneBuilder.Set(manager, "SetupScreen", SceneBuilder.Get(screens.transform.GetChild(1).gameObject, screenTypes[1].type));
            }

            // All nine model components share one object.
            var models = scene.Add("Models", "Models.Settings", "Models.Licenses", "Models.Devices",
                "Models.MeasurementSetup", "Models.Measurement", "Models.ResultsMeasurement", "Models.Tolerances",
                "Models.PreAlignment", "Models.DevicesRotationValidator");
            // On its own object: MockDevices turns its object off and on as demo mode ends and starts.
            var mock = SceneBuilder.Get(scene.Add("MockDevices", "Models.MockDevices"), "Models.MockDevices");
            if (mock != null)
            {
                // The two simulated units are built by MockUnit. _vlm gets amplitude 0.35, phase
                // 40 and battery 87; _vls gets 0.22, 215 and 92.
                SceneBuilder.Set(mock, "_vlm", MockUnit(0.35f, 40f, 87f));
                SceneBuilder.Set(mock, "_vls", MockUnit(0.22f, 215f, 92f));
            }

            var controllers = scene.Add("UIControllers", "SideBarController", "UI.Widgets.SettingsModal.SettingsModalController",
                "NumPadController", "DimensionFieldTabsController", "ToleranceInputDialogController", "AlignStepsController",
                "LimitsPanelController");
            var toleranceDialog = SceneBuilder.Get(controllers, "ToleranceInputDialogController");
            // textValueChanged is given a fresh, empty UnityEvent.
            if (toleranceDialog != null) SceneBuilder.Set(toleranceDialog, "textValueChanged", new UnityEngine.Events.UnityEvent());

            scene.Add("WebApp", "WebApp");
            var views = scene.Add("Views", "Models.ViewSettings", "Views.HeadsView", "APP.BasicAlignment.Screens.ValidateTargetDevicesRotation",
                "Views.MeasuringStandView.MeasuringStandView");
            var heads = SceneBuilder.Get(views, "Views.HeadsView");
            if (heads != null)
            {
                // Each head turns on a pivot whose first child is the visible head; each pointer's first child is its mesh.
                foreach (var side in new[] { "M", "S" })
                {
                    // For side M this builds a HeadM pivot with a HeadMBody mesh child, then
                    // stores the pivot in _headM and the body's renderer in _headMRenderer.
                    var pivot = scene.Add("Head" + side, views.transform);
                    var body = scene.Add("Head" + side + "Body", pivot.transform, "UnityEngine.MeshRenderer");
                    SceneBuilder.Set(heads, "_head" + side, pivot.transform);
                    SceneBuilder.Set(heads, "_head" + side + "Renderer", body.GetComponent<MeshRenderer>());
                    // Each side gets two pointer holders. For M these are pointerHeadM and
                    // pointerOppositeHeadM, each with a Mesh child, stored in fields of the same
                    // names with the underscore.
                    foreach (var pointer in new[] { "_pointerHead" + side, "_pointerOppositeHead" + side })
                    {
                        var holder = scene.Add(pointer.TrimStart('_'), views.transform);
                        scene.Add("Mesh", holder.transform, "UnityEngine.MeshRenderer");
                        SceneBuilder.Set(heads, pointer, holder.transform);
                    }
                }
            }
            var camera = scene.Add("Main Camera", "UnityEngine.Camera", "Cinemachine.CinemachineBrain");
            // The MainCamera tag is what Camera.main looks for, and the CinemachineBrain on this
            // camera follows the live virtual camera.
            camera.tag = "MainCamera";
            scene.Add("EventSystem", "UnityEngine.EventSystems.EventSystem");

            // These run after Views and its HeadsView are wired. AddStandView starts from the
            // MeasuringStandView component on views.
            AddStandView(scene, views);
            AddMeasuringViews(scene, views);
            AddLiveViews(scene, views);
            foreach (var missing in scene.Missing) Debug.LogWarning($"scene: {missing} is not in the build");
            scene.Activate();
        }

        /// <summary>The 3D stand's parts: cameras, dimension fields, feet (BasicScene.Stand.cs).</summary>
        static partial void AddStandView(SceneBuilder scene, GameObject views);

        /// <summary>What the measuring and result screens hold (BasicScene.Measure.cs).</summary>
        static partial void AddMeasuringViews(SceneBuilder scene, GameObject views);

        /// <summary>What live alignment, soft foot and shaft runout hold (BasicScene.Live.cs).</summary>
        static partial void AddLiveViews(SceneBuilder scene, GameObject views);

        /// <summary>A simulated unit's settings (Models.MockDevice) as the scene would hold them.</summary>
        private static object MockUnit(float amplitude, float phase, float battery)
        {
            // The unit comes from MockDevice's parameterless constructor, and its three fields are
            // set by name. It is returned as object so it can be assigned to _vlm or _vls.
            var unit = System.Activator.CreateInstance(SceneBuilder.TypeOf("Models.MockDevice"));
            SceneBuilder.Set(unit, "amplitude", amplitude);
            SceneBuilder.Set(unit, "phase", phase);
            SceneBuilder.Set(unit, "battery", battery);
            return unit;
        }
    }
}
