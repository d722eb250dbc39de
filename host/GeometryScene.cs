/*
 * Assembles the Geometry scene through a SceneBuilder. Unlike BuildBasic, its lookups are not
 * checked for null before fields are set. Prefabs are made with Prefab outside the builder, under
 * an inactive holder, and handed to FlatnessView alongside its platform, containers and a lines
 * renderer. The local Orbit function builds the orbit cameras around the platform. The result
 * visualizers are wired first and then switched off, and Missing warnings come just before
 * scene.Activate.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// The Geometry scene: the UI document, then the screen manager with its five screens (its
        /// Awake runs before Bootstrap's, which reads the active screen), the models, Bootstrap, the
        /// web app, the 3D flatness view with the prefabs its pools clone, the cameras and the
        /// result visualizers.
        /// </summary>
        private static void BuildGeometry()
        {
            var scene = new SceneBuilder("Geometry");
            // A single 5×5 sprite with a centred pivot serves every sprite renderer here and both
            // line sprites.
            var sprite = Sprite.Create(new Texture2D(5, 5), new Rect(0, 0, 5, 5), new Vector2(0.5f, 0.5f));
            // One URP Lit material is shared by the platform, the height indicator and the surface
            // chart, and it also serves as the transparent platform material.
            var lit = new Material(Shader.Find("Universal Render Pipeline/Lit"));

            var ui = scene.Add("UIDocument", "UnityEngine.UIElements.UIDocument");
            ui.GetComponent<UIDocument>().visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/Geometry");

            var screens = scene.Add("ScreenManager", "APP.Geometry.Screens.ScreenManager");
            var screenTypes = new[]
            {
                ("APP.Geometry.Screens.Home.HomeScreen", "Home"),
                ("APP.Geometry.Screens.Setup.SetupScreen", "Setup"),
                ("APP.Geometry.Screens.Dimensions.DimensionsScreen", "Dimensions"),
                ("APP.Geometry.Screens.Measurement.MeasurementScreen", "Measurement"),
                ("APP.Geometry.Screens.Result.ResultScreen", "Result"),
            };
            var screenComponents = new Component[screenTypes.Length];
            for (var i = 0; i < screenTypes.Length; i++)
            {
                // The short name gives both the object name and _screenType: "Result" makes a
                // ResultScreen object with _screenType "Result".
                var (type, screenType) = screenTypes[i];
                var screen = scene.Add(screenType + "Screen", screens.transform, type);
                screenComponents[i] = SceneBuilder.Get(screen, type);
                SceneBuilder.Set(screenComponents[i], "_screenType", screenType);
            }
            var manager = SceneBuilder.Get(screens, "APP.Geometry.Screens.ScreenManager");
            // The manager is set not to initialise itself. Its active screen is Home, index 0, and
            // it enters that screen on start.
            SceneBuilder.Set(manager, "_autoInitialize", false);
            SceneBuilder.Set(manager, "_activeScreen", screenComponents[0]);
            SceneBuilder.Set(manager, "_firstScreenEnterOnStart", true);

            var models = scene.Add("Models", "Models.Settings", "Models.Licenses", "Models.Devices", "Models.MockDevices",
                "APP.Geometry.Models.SetupModel", "APP.Geometry.Models.MeasurementModel",
                "APP.Geometry.Models.ToleranceModel", "APP.Geometry.Models.ResultModel");
            // Here MockDevices sits on the Models object itself, with the same two simulated units
            // as in BuildBasic.
            var mock = SceneBuilder.Get(models, "Models.MockDevices");
            SceneBuilder.Set(mock, "_vlm", MockUnit(0.35f, 40f, 87f));
            SceneBuilder.Set(mock, "_vls", MockUnit(0.22f, 215f, 92f));

            scene.Add("Bootstrap", "APP.Geometry.Bootstrap");
            scene.Add("WebApp", "WebApp");

            // Prefabs: objects outside the scene, under an inactive holder, cloned by the view's pools.
            var prefabs = new GameObject("GeometryPrefabs");
            // Deactivating the holder keeps every prefab beneath it inactive in the hierarchy, so
            // their components do not run while they wait to be cloned.
            prefabs.SetActive(false);
            // The point prefab tree is Point > Label > BaseCircle, plus Point > HeightIndicator
            // and Point > Filled.
            var point = Prefab("Point", prefabs.transform, typeof(SpriteRenderer));
            point.GetComponent<SpriteRenderer>().sprite = sprite;
            var label = Prefab("Label", point.transform, typeof(TMPro.TextMeshPro));
            Prefab("BaseCircle", label.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = sprite;
            var indicator = Prefab("HeightIndicator", point.transform, typeof(MeshFilter), typeof(MeshRenderer));
            indicator.GetComponent<MeshFilter>().sharedMesh = Cube();
            indicator.GetComponent<MeshRenderer>().sharedMaterial = lit;
            Prefab("Filled", point.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = sprite;

            // Prefab takes compile-time types, so these components are named by typeof rather than
            // by strings.
            var field = Prefab("DimensionField", prefabs.transform, typeof(APP.Geometry.DimensionField), typeof(BoxCollider));
            var fieldComponent = field.GetComponent<APP.Geometry.DimensionField>();
            SceneBuilder.Set(fieldComponent, "_background", Prefab("Background", field.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>());
            SceneBuilder.Set(fieldComponent, "_text", Prefab("Text", field.transform, typeof(TMPro.TextMeshPro)).GetComponent<TMPro.TextMeshPro>());
            var border = Prefab("Border", field.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            // In Sliced mode, size sets the drawn area to 0.12 by 0.05 without scaling the
            // transform.
            border.drawMode = SpriteDrawMode.Sliced;
            border.size = new Vector2(0.12f, 0.05f);
            SceneBuilder.Set(fieldComponent, "_border", border);
            SceneBuilder.Set(fieldComponent, "_camera", Prefab("Camera", field.transform, typeof(Cinemachine.CinemachineVirtualCamera)).GetComponent<Cinemachine.CinemachineVirtualCamera>());
            var dimensionPoint = Prefab("DimensionPoint", prefabs.transform);

            // The flatness view: the platform and the containers are its children, so taps on them reach it.
            var view = scene.Add("FlatnessView", "APP.Geometry.FlatnessView");
            var flatness = SceneBuilder.Get(view, "APP.Geometry.FlatnessView");
            var platform = scene.Add("Platform", view.transform, "UnityEngine.MeshFilter", "UnityEngine.BoxCollider", "UnityEngine.MeshRenderer");
            // Scaling the unit cube gives a slab 1 wide, 0.05 high and 1 deep, centred on the
            // view.
            platform.transform.localScale = new Vector3(1f, 0.05f, 1f);
            platform.GetComponent<MeshFilter>().sharedMesh = Cube();
            platform.GetComponent<MeshRenderer>().sharedMaterial = lit;
            SceneBuilder.Set(flatness, "_platformTransform", platform.transform);
            SceneBuilder.Set(flatness, "_platformRenderer", platform.GetComponent<MeshRenderer>());
            SceneBuilder.Set(flatness, "_transparentPlatformMaterial", lit);
            SceneBuilder.Set(flatness, "_shadowPlatform", scene.Add("ShadowPlatform", view.transform));
            SceneBuilder.Set(flatness, "_pointPrefab", point.transform);
            SceneBuilder.Set(flatness, "_dimensionFieldPrefab", fieldComponent);
            SceneBuilder.Set(flatness, "_dimensionPointPrefab", dimensionPoint.transform);
            SceneBuilder.Set(flatness, "_pointsContainer", scene.Add("Points", view.transform).transform);
            SceneBuilder.Set(flatness, "_dimensionFieldsContainer", scene.Add("DimensionFields", view.transform).transform);
            SceneBuilder.Set(flatness, "_dimensionPointsContainer", scene.Add("DimensionPoints", view.transform).transform);
            var lines = scene.Add("DimensionLines", view.transform);
            SceneBuilder.Set(flatness, "_dimensionFieldsLineContainer", lines.transform);
            // The lines renderer is a plain object created with new, filled by field name and then
            // stored on the view.
            var linesRenderer = new Modules.DimensionField.DimensionFieldLinesRenderer();
            SceneBuilder.Set(linesRenderer, "_arrowSprite", sprite);
            SceneBuilder.Set(linesRenderer, "_dottedSprite", sprite);
            SceneBuilder.Set(linesRenderer, "_renderedParent", lines.transform);
            SceneBuilder.Set(linesRenderer, "_sortingLayerName", "Line");
            SceneBuilder.Set(flatness, "_dimensionFieldsLineRenderer", linesRenderer);

            // The orbit cameras (setup, result columns, surface chart), each with its virtual camera, around the platform.
            var cameras = scene.Add("Cameras");
            // Orbit captures scene, cameras and platform. Each call adds one object under Cameras
            // carrying OrbitCamera and a virtual camera, aimed at the platform's transform and
            // renderer. It is called three times: FlatnessCamera, ResultCamera and SurfaceCamera.
            Component Orbit(string name)
            {
                var go = scene.Add(name, cameras.transform, "OrbitCamera", "Cinemachine.CinemachineVirtualCamera");
                var orbit = SceneBuilder.Get(go, "OrbitCamera");
                SceneBuilder.Set(orbit, "_cam", go.GetComponent<Cinemachine.CinemachineVirtualCamera>());
                SceneBuilder.Set(orbit, "_target", platform.transform);
                SceneBuilder.Set(orbit, "_targetRenderer", platform.GetComponent<MeshRenderer>());
                return orbit;
            }
            SceneBuilder.Set(flatness, "_camera", Orbit("FlatnessCamera"));
            // Index 3 is MeasurementScreen by its place in screenTypes. Its camera is a plain
            // virtual camera rather than an orbit camera.
            var measurement = screenComponents[3];
            SceneBuilder.Set(measurement, "_camera", scene.Add("MeasurementCamera", cameras.transform, "Cinemachine.CinemachineVirtualCamera")
                .GetComponent<Cinemachine.CinemachineVirtualCamera>());
            // The head sits under the flatness view and starts inactive.
            var head = scene.Add("Head", view.transform, "UnityEngine.MeshRenderer");
            head.SetActive(false);
            SceneBuilder.Set(measurement, "_head", head);

            var results = scene.Add("ResultVisualizer", "APP.Geometry.Screens.Result.ResultVisualizer");
            var columns = scene.Add("HeightColumns", results.transform, "APP.Geometry.Screens.Result.HeightColumnVisualizer");
            scene.Add("ValueGrid", columns.transform, "APP.Geometry.Screens.Result.ResultYAxisGrid");
            SceneBuilder.Set(SceneBuilder.Get(columns, "APP.Geometry.Screens.Result.HeightColumnVisualizer"), "_cam", Orbit("ResultCamera"));
            var surface = scene.Add("SurfaceChart", results.transform, "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer",
                "APP.Geometry.Screens.Result.SurfaceChartVisualizer");
            surface.GetComponent<MeshRenderer>().sharedMaterial = lit;
            SceneBuilder.Set(SceneBuilder.Get(surface, "APP.Geometry.Screens.Result.SurfaceChartVisualizer"), "_cam", Orbit("SurfaceCamera"));
            // Both visualizers are switched off only after their cameras are wired. ValueGrid, as
            // a child of HeightColumns, goes inactive with it.
            columns.SetActive(false);
            surface.SetActive(false);

            var camera = scene.Add("Main Camera", "UnityEngine.Camera", "Cinemachine.CinemachineBrain");
            camera.tag = "MainCamera";
            scene.Add("EventSystem", "UnityEngine.EventSystems.EventSystem");
            foreach (var missing in scene.Missing) Debug.LogWarning($"scene: {missing} is not in the build");
            scene.Activate();
        }

        /// <summary>
        /// SetParent with false keeps the new object's local position, rotation and scale at their
        /// defaults under the parent. The components are added in the order given, and the object
        /// is not added through the scene builder.
        /// </summary>
        private static GameObject Prefab(string name, Transform parent, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        /// <summary>A unit cube mesh (the platform's and the height columns').</summary>
        private static Mesh Cube()
        {
            var mesh = new Mesh();
            var vertices = new Vector3[8];
            // Bits 0, 1 and 2 of i choose x, y and z, each shifted by −0.5. For example, i = 5
            // (binary 101) gives (0.5, −0.5, 0.5).
            for (var i = 0; i < 8; i++) vertices[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            mesh.vertices = vertices;
            // Bounds are recomputed from the eight corners, so they run from −0.5 to 0.5 on each
            // axis.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
