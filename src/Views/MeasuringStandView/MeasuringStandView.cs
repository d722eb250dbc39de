using UnityEngine;

namespace Views.MeasuringStandView
{
    /// <summary>
    /// The 3D machine stand shared by the BasicAlignment screens: its cameras, the setup fields,
    /// the feet, the displacement of the machines and the shaft runout anchors. What it is told to
    /// show is kept as the state of its objects (active flags, positions, camera priorities).
    /// </summary>
    public partial class MeasuringStandView : MonoBehaviour
    {
        [SerializeField]
        private Cameras _cameraControl = new Cameras();

        [SerializeField]
        private Setup _setupControl = new Setup();

        [SerializeField]
        private Feets _feetsControl = new Feets();

        [SerializeField]
        private Displacement _displacementControl = new Displacement();

        [SerializeField]
        private ShaftRunout _shaftRunoutControl = new ShaftRunout();

        [Header("View")]
        [SerializeField]
        private GameObject _view;

        [SerializeField]
        private GameObject _motor;

        [SerializeField]
        private GameObject _transparentMotor;

        [Header("Machine pictures")]
        [SerializeField]
        private Sprite _verticalSpriteS;

        [SerializeField]
        private Sprite _verticalSpriteM;

        [SerializeField]
        private Sprite _verticalSpacerShaftSprite;

        [SerializeField]
        private Sprite _horizontalSpriteS;

        [SerializeField]
        private Sprite _horizontalSpriteM;

        [SerializeField]
        private Sprite _horizontalSpacerShaftSprite;

        /// <summary>
        /// Height of the shaft axis in each picture, in percent from its top.
        /// </summary>
        [SerializeField]
        private float _verticalAxisAnchor;

        [SerializeField]
        private float _horizontalAxisAnchor;

        /// <summary>
        /// Set in Awake. HomeScreen deactivates the stand, and the instance stays set while it is
        /// inactive.
        /// </summary>
        public static MeasuringStandView Instance { get; private set; }

        public Cameras CameraControl => _cameraControl;
        public Setup SetupControl => _setupControl;
        public Feets FeetsControl => _feetsControl;
        public Displacement DisplacementControl => _displacementControl;
        public ShaftRunout ShaftRunoutControl => _shaftRunoutControl;

        public Sprite VerticalSpriteS => _verticalSpriteS;
        public Sprite VerticalSpriteM => _verticalSpriteM;
        public Sprite VerticalSpacerShaftSprite => _verticalSpacerShaftSprite;
        public Sprite HorizontalSpriteS => _horizontalSpriteS;
        public Sprite HorizontalSpriteM => _horizontalSpriteM;
        public Sprite HorizontalSpacerShaftSprite => _horizontalSpacerShaftSprite;
        public float VerticalAxisAnchor => _verticalAxisAnchor;
        public float HorizontalAxisAnchor => _horizontalAxisAnchor;

        public bool IsFlatView { get; private set; }

        /// <summary>
        /// Also finds a stand that is inactive or has not run Awake yet, and keeps it as the
        /// instance.
        /// </summary>
        public static MeasuringStandView FindInstance()
        {
            if (!Instance)
            {
                Instance = FindFirstObjectByType<MeasuringStandView>(FindObjectsInactive.Include);
            }

            return Instance;
        }

        private void Awake()
        {
            Instance = this;
            _displacementControl.Initialize(this);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Swaps the motor for its see-through copy, so the units behind it stay visible.
        /// </summary>
        public void SetTransparentMotor(bool isTransparent)
        {
            if (_motor)
            {
                _motor.SetActive(!isTransparent);
            }

            if (_transparentMotor)
            {
                _transparentMotor.SetActive(isTransparent);
            }
        }

        /// <summary>
        /// Shows or hides the 3D content only; the stand itself stays active so its controls keep
        /// working.
        /// </summary>
        public void SetActiveView(bool isActive)
        {
            if (_view)
            {
                _view.SetActive(isActive);
            }
        }

        public void DisableView()
        {
            SetActiveView(false);
        }

        /// <summary>
        /// The flat (2D) view looks at the stand through an orthographic measurement camera.
        /// </summary>
        public void SetFlatView(bool isFlat)
        {
            IsFlatView = isFlat;
            _cameraControl.SetOrthographic(Cameras.Type.Measurement, isFlat);
        }
    }
}
