using System;
using Libraries;
using Models;
using PrimeTween;
using UnityEngine;

namespace Views
{
    public class HeadsView : MonoBehaviour
    {
        #region Auxiliar Variables
        private static HeadsView _instance;
        #endregion

        #region Interfaz Variables
        /// <summary>
        /// HeadM Interfaz variable
        /// </summary>
        [SerializeField]
        private Transform _headM;
        /// <summary>
        /// HeadM Renderer Interfaz variable
        /// </summary>
        [SerializeField]
        private MeshRenderer _headMRenderer;
        /// <summary>
        /// HeadS Interfaz variable
        /// </summary>
        [SerializeField]
        private Transform _headS;
        /// <summary>
        /// HeadS Renderer Interfaz variable
        /// </summary>
        [SerializeField]
        private MeshRenderer _headSRenderer;
        /// <summary>
        /// ProHeadM resource path Interfaz variable
        /// </summary>
        [SerializeField]
        private string _proHeadMResourcePath = "ProM";
        /// <summary>
        /// ProHeadS resource path Interfaz variable
        /// </summary>
        [SerializeField]
        private string _proHeadSResourcePath = "ProS";
        /// <summary>
        /// ProHeads world position stays Interfaz variable
        /// </summary>
        [SerializeField]
        private bool _proHeadsWorldPositionStays = true;
        /// <summary>
        /// Start heads duration Interfaz variable
        /// </summary>
        [SerializeField]
        private float _startHeadsDuration = 1.5f;
        /// <summary>
        /// Move heads duration Interfaz variable
        /// </summary>
        [SerializeField]
        private float _moveHeadsDuration = 0.5f;
        /// <summary>
        /// Pointer heads duration Interfaz variable
        /// </summary>
        [SerializeField]
        private float _pointerHeadsDuration = 1.5f;
        #endregion

        #region Shared Variables
        private GameObject _advancedHeadM;
        private GameObject _advancedHeadS;
        private Action _unBindRotationHeadsToDevices;
        private Sequence _animateHeads;
        #endregion

        #region Pointer Heads
        /// <summary>
        /// PointerHeadM Transform Interfaz variable
        /// </summary>
        [SerializeField]
        private Transform _pointerHeadM;
        /// <summary>
        /// PointerHeadS Transform Interfaz variable
        /// </summary>
        [SerializeField]
        private Transform _pointerHeadS;
        /// <summary>
        /// PointerOppositeHeadM Transform Interfaz variable
        /// </summary>
        [SerializeField]
        private Transform _pointerOppositeHeadM;
        /// <summary>
        /// PointerOppositeHeadS Transform Interfaz variable
        /// </summary>
        [SerializeField]
        private Transform _pointerOppositeHeadS;
        /// <summary>
        /// PointerHeads base color Interfaz variable
        /// </summary>
        [SerializeField]
        private Color _pointerHeadsBaseColor;
        /// <summary>
        /// PointerHeads target color Interfaz variable
        /// </summary>
        [SerializeField]
        private Color _pointerHeadsTargetColor;

        private Material _materialPointerHeadM;
        private Material _materialPointerHeadS;
        private Material _materialPointerOppositeHeadM;
        private Material _materialPointerOppositeHeadS;
        private Sequence _animatePointerHeads;
        private Action _unBindPointerHeads;
        private float lastExecutedAnimateTargetColor;
        #endregion

        #region Public Properties
        /// <summary>
        /// Instance of the HeadsView
        /// </summary>
        public static HeadsView Instance
        {
            get
            {
                // The lookup includes inactive objects, so Instance resolves even before Awake has
                // run on a disabled view.
                if (_instance == null) { _instance = FindFirstObjectByType<HeadsView>(FindObjectsInactive.Include); }
                return _instance;
            }
        }
        /// <summary>
        /// HeadM Transform property
        /// </summary>
        public Transform HeadM => _headM;
        /// <summary>
        /// HeadS Transform property
        /// </summary>
        public Transform HeadS => _headS;
        /// <summary>
        /// HeadM MeshRenderer property
        /// </summary>
        public MeshRenderer HeadMRenderer => _headMRenderer;
        /// <summary>
        /// HeadS MeshRenderer property
        /// </summary>
        public MeshRenderer HeadSRenderer => _headSRenderer;
        /// <summary>
        /// IsRotationHeadsBinded boolean property
        /// </summary>
        public bool IsRotationHeadsBinded { get; private set; }

        /// <summary>
        /// IsPointerHeadsVisible boolean property
        /// </summary>
        public bool IsPointerHeadsVisible => _pointerHeadM.gameObject.activeSelf;
        /// <summary>
        /// IsPointerHeadsHidding boolean property
        /// </summary>
        public bool IsPointerHeadsHidding { get; private set; }
        #endregion

        #region Private Properties
        private Devices _deviceModel => Devices.Instance;
        private DevicesRotationValidator _targetDevicesRotation => DevicesRotationValidator.Instance;
        #endregion

        #region Unity Lifecycle Methods
        private void Awake()
        {
            _instance = this;

            InitializePointerHeads();
        }
        #endregion

        #region Initialize Methods
        private void InitializePointerHeads()
        {
            // Reading .material gives each pointer its own material instance, so alpha and colour
            // tweens on one pointer never affect the others. Each pointer needs a MeshRenderer on
            // its first child.
            _materialPointerHeadM = _pointerHeadM.GetChild(0).GetComponent<MeshRenderer>().material;
            _materialPointerHeadS = _pointerHeadS.GetChild(0).GetComponent<MeshRenderer>().material;
            _materialPointerOppositeHeadM = _pointerOppositeHeadM.GetChild(0).GetComponent<MeshRenderer>().material;
            _materialPointerOppositeHeadS = _pointerOppositeHeadS.GetChild(0).GetComponent<MeshRenderer>().material;

        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Enables the advanced heads.
        /// </summary>
        public void EnableAdvancedHeads()
        {
            // Returns if either detailed head exists, so repeated calls never load a second copy.
            if (_advancedHeadM != null || _advancedHeadS != null) { return; }

            _advancedHeadM = Instantiate(Resources.Load<GameObject>(_proHeadMResourcePath));
            _advancedHeadS = Instantiate(Resources.Load<GameObject>(_proHeadSResourcePath));

            // The simple meshes are hidden but keep their transforms, since the detailed models
            // are parented under them and follow their rotation.
            _headMRenderer.enabled = false;
            _headSRenderer.enabled = false;

            _advancedHeadM.transform.SetParent(_headMRenderer.transform, _proHeadsWorldPositionStays);

            _advancedHeadS.transform.SetParent(_headSRenderer.transform, _proHeadsWorldPositionStays);
        }

        /// <summary>
        /// Enables or disables mesh renderers.
        /// </summary>
        public void SetActiveMeshRendererHeads(bool isActive)
        {
            // Once detailed heads exist they are toggled instead of the simple renderers, which
            // stay disabled.
            if (_advancedHeadM != null || _advancedHeadS != null)
            {
                _advancedHeadM.SetActive(isActive);
                _advancedHeadS.SetActive(isActive);

                return;
            }

            _headMRenderer.enabled = isActive;
            _headSRenderer.enabled = isActive;
        }

        /// <summary>
        /// Disables the advanced heads.
        /// </summary>
        public void DisableAdvancedHeads()
        {
            // Both detailed heads must exist for this to run; if only one exists, it is kept and
            // the simple renderers stay as they are.
            if (_advancedHeadM == null || _advancedHeadS == null) { return; }

            Destroy(_advancedHeadM);
            _advancedHeadM = null;

            Destroy(_advancedHeadS);
            _advancedHeadS = null;

            _headMRenderer.enabled = true;
            _headSRenderer.enabled = true;
        }

        /// <summary>
        /// Bind the head rotation to model devices.
        /// </summary>
        public void BindRotationHeadsToDevices()
        {
            // The flag is set before the start sequence so a second call during the start
            // animation does not create another sequence.
            if (IsRotationHeadsBinded) { return; }

            IsRotationHeadsBinded = true;

            Device vlM = _deviceModel.VLM;
            Device vlS = _deviceModel.VLS;

            _animateHeads = Sequence.Create()
                .Group(Tween.LocalRotation(_headM, new Vector3(0, 0, (float)vlM.Angle), _startHeadsDuration))
                .Group(Tween.LocalRotation(_headS, new Vector3(0, 0, (float)vlS.Angle), _startHeadsDuration))
                .OnComplete(() =>
                {
                    // The live binding is only made after the start sequence completes, so
                    // per-device updates never fight the 1.5 second start tweens. Stopping the
                    // sequence before it completes means this callback never runs and nothing is
                    // bound.
                    _unBindRotationHeadsToDevices = _deviceModel.BindDeviceRotations(() =>
                    {
                        // Angles are read inside the callback so each update uses the device
                        // values current at that moment, not those captured at bind time.
                        float toM = (float)vlM.Angle;
                        float toS = (float)vlS.Angle;

                        // Each update starts a fresh tween toward the latest angle over the
                        // shorter move duration.
                        Tween.LocalRotation(_headM, new Vector3(0, 0, toM), _moveHeadsDuration);
                        Tween.LocalRotation(_headS, new Vector3(0, 0, toS), _moveHeadsDuration);

                        //Animate Pointer Heads
                        if (IsPointerHeadsVisible)
                        {
                            AnimateTargetColorPointerHeads();
                        }
                    });
                }, true);

        }

        /// <summary>
        /// Unbind the head rotation to model devices.
        /// </summary>
        public void UnBindRotationHeadsToDevices()
        {
            if (!IsRotationHeadsBinded) { return; }

            IsRotationHeadsBinded = false;

            // Stopping the start sequence here prevents its OnComplete from binding device
            // rotations after the view has already been unbound.
            if (_animateHeads.isAlive) _animateHeads.Stop();

            _unBindRotationHeadsToDevices?.Invoke();
            _unBindRotationHeadsToDevices = null;

            //Animate
            Tween.LocalRotation(_headM, new Vector3(0, 0, 0), _startHeadsDuration);
            Tween.LocalRotation(_headS, new Vector3(0, 0, 0), _startHeadsDuration);

        }
        #endregion

        #region Pointer heads
        /// <summary>
        /// Show the pointer heads turned to the validator's target rotation
        /// </summary>
        public void ShowPointerHeads()
        {
            if (IsPointerHeadsVisible && !IsPointerHeadsHidding) { return; }

            IsPointerHeadsHidding = false;

            // A running hide is stopped so its completion cannot switch the pointers off again.
            if (_animatePointerHeads.isAlive) _animatePointerHeads.Stop();

            _pointerHeadM.gameObject.SetActive(true);
            _pointerHeadS.gameObject.SetActive(true);
            // The opposite pointers are only turned when the target is two-dimensional.
            _pointerOppositeHeadM.gameObject.SetActive(_targetDevicesRotation.IsTwoDimensional);
            _pointerOppositeHeadS.gameObject.SetActive(_targetDevicesRotation.IsTwoDimensional);

            SetTargetPointerHeads((int)_targetDevicesRotation.TargetRotation);

            _unBindPointerHeads = _deviceModel.BindDeviceRotations(AnimateTargetColorPointerHeads);

            _animatePointerHeads = Sequence.Create()
                .Group(Tween.MaterialAlpha(_materialPointerHeadM, 1, 0.3f))
                .Group(Tween.MaterialAlpha(_materialPointerHeadS, 1, 0.3f))
                .Group(Tween.MaterialAlpha(_materialPointerOppositeHeadM, 1, 0.3f))
                .Group(Tween.MaterialAlpha(_materialPointerOppositeHeadS, 1, 0.3f));
        }

        /// <summary>
        /// Hide the pointer heads
        /// </summary>
        public void HidePointerHeads()
        {
            if (!IsPointerHeadsVisible) { return; }

            // This stays true until the fade completes, which lets callers tell a pointer that is
            // still active but fading out from one that is really shown.
            IsPointerHeadsHidding = true;

            // Any running show or hide sequence is stopped first so two fades never drive the same
            // materials.
            if (_animatePointerHeads.isAlive) _animatePointerHeads.Stop();

            _animatePointerHeads = Sequence.Create();

            // The pointer binding is released before the fade, so no update can recolour the
            // pointers while they fade out.
            _unBindPointerHeads?.Invoke();
            _unBindPointerHeads = null;

            _animatePointerHeads
                .Group(Tween.MaterialAlpha(_materialPointerHeadM, 0, 0.3f))
                .Group(Tween.MaterialAlpha(_materialPointerHeadS, 0, 0.3f))
                .Group(Tween.MaterialAlpha(_materialPointerOppositeHeadM, 0, 0.3f))
                .Group(Tween.MaterialAlpha(_materialPointerOppositeHeadS, 0, 0.3f))
                .OnComplete(() =>
                {
                    IsPointerHeadsHidding = false;

                    // The colour is reset to base only after the fade, while alpha is already 0,
                    // so the next show starts from base colour and the reset stays invisible.
                    _materialPointerHeadM.color = _pointerHeadsBaseColor;
                    _materialPointerHeadS.color = _pointerHeadsBaseColor;
                    _materialPointerOppositeHeadM.color = _pointerHeadsBaseColor;
                    _materialPointerOppositeHeadS.color = _pointerHeadsBaseColor;

                    _pointerHeadM.gameObject.SetActive(false);
                    _pointerHeadS.gameObject.SetActive(false);
                    _pointerOppositeHeadM.gameObject.SetActive(false);
                    _pointerOppositeHeadS.gameObject.SetActive(false);

                }, true);
        }

        /// <summary>
        /// Set target pointer heads
        /// </summary>
        private void SetTargetPointerHeads(int targetRotation)
        {
            Tween.LocalRotation(_pointerHeadS, new Vector3(0, 0, targetRotation), _pointerHeadsDuration);
            Tween.LocalRotation(_pointerHeadM, new Vector3(0, 0, targetRotation), _pointerHeadsDuration);

            if (_targetDevicesRotation.IsTwoDimensional)
            {
                // The opposite pointers sit half a turn away; for example, a target of 90 puts
                // them at 270 after normalisation.
                float target = MathUtils.NormalizeAngle(targetRotation + 180f);
                Tween.LocalRotation(_pointerOppositeHeadS, new Vector3(0, 0, target), _pointerHeadsDuration);
                Tween.LocalRotation(_pointerOppositeHeadM, new Vector3(0, 0, target), _pointerHeadsDuration);
            }
        }

        /// <summary>
        /// Animate target color pointer heads
        /// </summary>
        public void AnimateTargetColorPointerHeads()
        {
            // Device rotation callbacks can fire every frame; this throttle starts at most one
            // colour pass per 0.1 seconds of Time.time. The field starts at 0, so any call in the
            // first 0.1 seconds of play is skipped.
            if (Time.time - lastExecutedAnimateTargetColor < 0.1f) { return; }

            lastExecutedAnimateTargetColor = Time.time;

            var (rotationM, typeM) = _targetDevicesRotation.ProximityTargetRotationM;
            var (rotationS, typeS) = _targetDevicesRotation.ProximityTargetRotationS;

            AnimatePointerHeadByType(typeM, rotationM, _materialPointerHeadM, _materialPointerOppositeHeadM);
            AnimatePointerHeadByType(typeS, rotationS, _materialPointerHeadS, _materialPointerOppositeHeadS);
        }

        /// <summary>
        /// Animate the pointer heads based on current target type
        /// </summary>
        private void AnimatePointerHeadByType(TargetType currentType, float proximity, Material mainMat, Material oppositeMat)
        {
            // Only one pointer of each pair shows the proximity colour: the main one for
            // Main, the opposite one otherwise. The other is snapped back to base colour
            // so both never glow at once.
            if (currentType == TargetType.Main)
            {
                if (!IsBaseColor(oppositeMat))
                {
                    RevertPointerHeadColor(oppositeMat);
                }

                AnimateTargetColorPointerHead(mainMat, proximity);

                return;
            }
            if (!IsBaseColor(mainMat))
            {
                RevertPointerHeadColor(mainMat);
            }

            AnimateTargetColorPointerHead(oppositeMat, proximity);
        }

        /// <summary>
        /// Animate target color pointer head.
        /// </summary>
        private void AnimateTargetColorPointerHead(Material material, float proximity)
        {
            // Proximity is used as the lerp factor, so 0 gives the base colour and 1 the target
            // colour; Color.Lerp clamps values outside 0..1.
            Color targetColor = Color.Lerp(_pointerHeadsBaseColor, _pointerHeadsTargetColor, proximity);
            // Alpha is kept from the material so a colour tween cannot undo a fade in progress.
            targetColor.a = material.color.a;

            // Color's == compares components within a small tolerance, so a target that differs
            // only by float noise starts no new tween.
            if (material.color == targetColor) { return; }

            Tween.MaterialColor(material, targetColor, 0.2f);
        }

        /// <summary>
        /// Reverts pointer head color to base.
        /// </summary>
        private void RevertPointerHeadColor(Material mat)
        {
            // Only the RGB comes from the base colour; the current alpha is kept so a hidden or
            // fading pointer stays at its present opacity.
            Color newColor = mat.color;
            newColor = _pointerHeadsBaseColor;
            newColor.a = mat.color.a;
            mat.color = newColor;
        }

        /// <summary>
        /// Determines if a material is currently at base color.
        /// </summary>
        private bool IsBaseColor(Material mat)
        {
            // Alpha is ignored on purpose, since faded pointers keep base RGB with a lowered
            // alpha.
            return mat.color.r == _pointerHeadsBaseColor.r
                && mat.color.g == _pointerHeadsBaseColor.g
                && mat.color.b == _pointerHeadsBaseColor.b;
        }
        #endregion
    }
}
