/*
 * Manages the application's licence state: which licence tier is active, which measurement
 * features are unlocked, and which keys are stored for each pair of measuring units. Activation
 * starts with ActivatePrimaryLicense, which sets the tier from the units' firmware. The key-based
 * Activate* methods then parse a key, check it against unit IDs and run it through DecryptLegacy.
 * A successful key is saved in Licenses.Instance.All, and its decoded feature bits are merged into
 * a new FeatureRegistry. Every change to the tier, the features or demo mode raises OnChanged, so
 * listeners read the shared Instance again.
 */
using Libraries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Models;
using UnityEngine;

namespace API
{
    public partial class LicenseService
    {
        /// <summary>
        /// Length in characters of one unit ID as it appears inside an extended key.
        /// </summary>
        private const int HeadIdLength = 10;
        /// <summary>
        /// A 24-character Base64 string decodes to 16 bytes, which is the length DecryptLegacy and
        /// IsOriginalLicenseKeyFormatValid require.
        /// </summary>
        private const int OriginalLicenseKeyLength = 24;
        /// <summary>
        /// 24 + 10 * 2 = 44 characters: the VLM ID, then the VLS ID, then the original key.
        /// </summary>
        private const int ExtendedLicenseKeyLength = OriginalLicenseKeyLength + (HeadIdLength * 2);
        
        /// <summary>
        /// Parsed form of a licence key. Unit IDs are empty for a plain 24-character key;
        /// HasUnitIds is true only when both IDs are non-empty.
        /// </summary>
        public readonly struct LicenseKeyData
        {
            public LicenseKeyData(string originalKey, string vlmId = "", string vlsId = "", bool isExtendedKey = false)
            {
                OriginalKey = originalKey;
                VlmId = vlmId;
                VlsId = vlsId;
                IsExtendedKey = isExtendedKey;
            }

            public string OriginalKey { get; }
            public string VlmId { get; }
            public string VlsId { get; }
            public bool IsExtendedKey { get; }
            public bool HasUnitIds => !string.IsNullOrEmpty(VlmId) && !string.IsNullOrEmpty(VlsId);
        }

        /// <summary>
        /// BytesToFeatures casts decoded bit positions straight to these values, so the declaration
        /// order fixes which bit unlocks which feature (bit 0 is SmartAngle, bit 15 is
        /// SmartControl).
        /// </summary>
        public enum Feature {
            SmartAngle,
            SmartPoints,
            SmartSpin,
            SpacerShaft,
            SoftFoot,
            LiveMoveMode,
            ThermalGrowth,
            BoltOrBaseBound,
            ShimsCalculator,
            SmartSector,
            VirtualAlignment,
            ExpressMeasurement,
            SmartDistance,
            Geometry,
            EngineeringView,
            SmartControl
        }
        
        /// <summary>
        /// Byte length of a SHA-256 digest, checked against the hash computed in DecryptLegacy.
        /// </summary>
        private const uint KEY_LENGTH = 32;
        /// <summary>
        /// Byte length the Base64-decoded licence must have.
        /// </summary>
        private const uint TRIMMED_LENGTH = 16;
        

        /// <summary>
        /// Holds the active feature set and answers feature queries, taking demo mode and the app
        /// edition into account.
        /// </summary>
        public class FeatureRegistry {
            private readonly HashSet<Feature> _features;
            private readonly LicenseService _licenseService;

            /// <summary>
            /// The passed set is kept and extended in place rather than copied, so edition features
            /// are added to whatever set the caller supplied. A Standard edition adds nothing.
            /// </summary>
            public FeatureRegistry(HashSet<Feature> features, LicenseService licenseService) {
                _features = features;
                _licenseService = licenseService;
                
                if (LicenseService.EditionAdditionalFeaturesMapping.TryGetValue(_licenseService.Edition, out var additionalFeatures)) {
                    foreach (var additionalFeature in additionalFeatures) {
                        _features.Add(additionalFeature);
                    }
                }
            }

            public bool Has(Feature feature)
            {
                // In demo mode every feature reports as available except SmartDistance, whatever
                // the set contains.
                if (_licenseService.IsDemo && feature != Feature.SmartDistance) return true;
                return _features.Contains(feature);
            }

            public List<MeasurementMethodType> GetAvailableMeasurementMethods()
            {
                // O'clock measurement is always offered; each smart method is appended only if its
                // feature is available, in a fixed order.
                var methodTypes = new List<MeasurementMethodType> { MeasurementMethodType.Oclock };
                if (Has(Feature.SmartAngle)) methodTypes.Add(MeasurementMethodType.SmartAngle);
                if (Has(Feature.SmartSector)) methodTypes.Add(MeasurementMethodType.SmartSector);
                if (Has(Feature.SmartPoints)) methodTypes.Add(MeasurementMethodType.SmartPoints);
                if (Has(Feature.SmartSpin)) methodTypes.Add(MeasurementMethodType.SmartSpin);
                return methodTypes;
            }

            /// <summary>
            /// BasicFeatures is the localized base list plus the names of the current tier's
            /// built-in features; for Demo or any other tier it is empty. AdditionalFeatures holds
            /// the names of active features that are not part of the tier's built-in set, such as
            /// key-unlocked or edition features.
            /// </summary>
            public (string[] BasicFeatures, string[] AdditionalFeatures) GetActiveFeaturesNames()
            {
                var licenseType = _licenseService.CurrentLicenseType;
                var basicFeatures = licenseType switch {
                    LicenseType.Basic or LicenseType.Master or LicenseType.Advanced => I18n.Current.features.BasicFeatures.Concat(NamesFromFeatures(LicenseFeaturesMapping[licenseType])).ToArray(),
                    _ => Array.Empty<string>()
                };
                
                // A copy is made so that ExceptWith below does not remove features from the
                // registry's own set.
                var activeFeatures = new HashSet<Feature>(_features.Count);
                
                foreach(var feature in _features) activeFeatures.Add(feature);
                activeFeatures.ExceptWith(LicenseFeaturesMapping[licenseType]);

                var additional = NamesFromFeatures(activeFeatures);
                return (BasicFeatures: basicFeatures, AdditionalFeatures: additional.ToArray());
            }
            
            /// <summary>
            /// Maps features to localized display names. Features without an entry (SmartDistance,
            /// Geometry, EngineeringView, SmartControl) become an empty string. Because the result
            /// is a set, several such features collapse into a single empty entry.
            /// </summary>
            private HashSet<string> NamesFromFeatures(IEnumerable<Feature> features) {
                var featuresStrings = new HashSet<string>(features.Count());
                foreach (var feature in features) {
                    var s = I18n.Current.features.AdditionalFeatures;
                    var featureString = feature switch {
                        Feature.SmartAngle => s.SmartAngle,
                        Feature.SmartPoints => s.SmartPoints,
                        Feature.SmartSpin => s.SmartSpin,
                        Feature.SpacerShaft => s.SpacerShaft,
                        Feature.SoftFoot => s.SoftFootCheck,
                        Feature.LiveMoveMode => s.LiveMoveMode,
                        Feature.ThermalGrowth => s.ThermalGrowth,
                        Feature.BoltOrBaseBound => s.BoltOrBaseBound,
                        Feature.ShimsCalculator => s.ShimsCalculator,
                        Feature.SmartSector => s.SmartSector,
                        Feature.VirtualAlignment => s.VirtualAlignment,
                        Feature.ExpressMeasurement => I18n.Current.home.ExpressBtn,
                        _ => "",
                    };
                    // Double quotes are escaped as backslash-quote, so a name like Say "Hi"
                    // becomes Say \"Hi\".
                    featureString = featureString.Replace("\"","\\\"");
                    featuresStrings.Add(featureString);
                }
                return featuresStrings;
            }
        }

        private static LicenseService _instance;
        /// <summary>
        /// Initialize sets this to null, which drops every subscriber registered before it.
        /// </summary>
        public event Action OnChanged;

        /// <summary>
        /// Number of bits BytesToFeatures scans in the decoded 64-bit feature value.
        /// </summary>
        public const int MAX_FEATURES_COUNT = 64;

        /// <summary>
        /// Built-in features for each licence tier. SetLicenseType and RemoveFeatures use these
        /// sets, and AddFeatures always unions them back in. Demo and Basic unlock nothing beyond
        /// the base list.
        /// </summary>
        public static readonly Dictionary<LicenseType, HashSet<Feature>> LicenseFeaturesMapping = new() {
            {LicenseType.Demo, new HashSet<Feature>() {}},
            {LicenseType.Basic, new HashSet<Feature>() {}},
            {LicenseType.Master, new HashSet<Feature>() {
                Feature.SmartAngle,
                Feature.LiveMoveMode,
                Feature.SoftFoot,
                Feature.SpacerShaft,
                Feature.SmartSpin,
            }},
            {LicenseType.Advanced, new HashSet<Feature>() {
                Feature.SmartAngle,
                Feature.LiveMoveMode,
                Feature.SoftFoot,
                Feature.SpacerShaft,
                Feature.SmartPoints,
                Feature.SmartSpin,
                Feature.SmartSector,
                Feature.ThermalGrowth,
                Feature.BoltOrBaseBound,
                Feature.ShimsCalculator,
                Feature.VirtualAlignment,
                Feature.ExpressMeasurement,
                Feature.SmartDistance,
                Feature.Geometry,
                Feature.EngineeringView
            }},
        };

        /// <summary>
        /// Features added for each app edition on top of any tier. FeatureRegistry's constructor
        /// reads this; an edition missing from the map adds nothing.
        /// </summary>
        public static readonly Dictionary<LicenseEdition, HashSet<Feature>> EditionAdditionalFeaturesMapping = new() {
            {LicenseEdition.Standard, new HashSet<Feature>() {}},
            { LicenseEdition.EllaTro, new HashSet<Feature>() {
                Feature.SmartAngle,
                Feature.LiveMoveMode,
                Feature.ThermalGrowth,
            }},
        };

        /// <summary>
        /// AddFeatures strips these from key-decoded features when the tier is Basic or Master.
        /// </summary>
        public static readonly HashSet<LicenseService.Feature> FeaturesOnlyForAdvanced = new() {
            LicenseService.Feature.ExpressMeasurement,
            LicenseService.Feature.SmartDistance,
            LicenseService.Feature.SmartControl,
        };
        
        /// <summary>
        /// AddFeatures strips this from key-decoded features when the tier is Basic.
        /// </summary>
        public static readonly HashSet<LicenseService.Feature> FeaturesOnlyForMaster = new()
        {
            LicenseService.Feature.SmartSpin,
        };

        /// <summary>
        /// Created on first access and shared by all callers afterwards.
        /// </summary>
        public static LicenseService Instance => _instance ??= new LicenseService();

        /// <summary>
        /// Replaced rather than mutated whenever the tier or the key features change.
        /// </summary>
        public FeatureRegistry Features { get; private set; }
        public bool IsDemo { get; private set; }
        /// <summary>
        /// The three listed application identifiers select the non-Standard edition; any other
        /// identifier is Standard.
        /// </summary>
        public LicenseEdition Edition => Application.identifier switch
        {
            "com.TelmeZa.EllaTro" => LicenseEdition.EllaTro,
            "com.TordaVik.EllaTro" => LicenseEdition.EllaTro,
            "com.TalleTro.EllaTro" => LicenseEdition.EllaTro,
            _ => LicenseEdition.Standard
        };
        /// <summary>
        /// When true, every key-activation method returns false before doing anything.
        /// </summary>
        public bool IsDisabled => Edition != LicenseEdition.Standard;
        
        public LicenseType CurrentLicenseType { get; private set; }
        public bool HasLicenseKey { get; private set; }

        /// <summary>
        /// Resets to the Demo tier with no key, after first detaching all OnChanged listeners so
        /// that the reset raises no events.
        /// </summary>
        public void Initialize()
        {
            OnChanged = null;
            SetLicenseType(LicenseType.Demo);
            HasLicenseKey = false;
        }

        /// <summary>
        /// Both units must report the same firmware. Basic4 maps to Basic and Basic5 to Master; any
        /// firmware not listed gives a null tier and an error, leaving the current tier unchanged.
        /// </summary>
        public VLResult<LicenseType, Failure> ActivatePrimaryLicense(DeviceFirmwareVersion mFirmwareVersion, DeviceFirmwareVersion sFirmwareVersion)
        {
            if (mFirmwareVersion != sFirmwareVersion)
                return new LicenseError("Can't determine primary license! Measuring units have different firmware versions!");

            var licenseType = mFirmwareVersion switch
            {
                DeviceFirmwareVersion.Demo => LicenseType.Demo,
                DeviceFirmwareVersion.Basic4 => LicenseType.Basic,
                DeviceFirmwareVersion.Basic5 => LicenseType.Master,
                DeviceFirmwareVersion.Advanced => LicenseType.Advanced,
                _ => default(LicenseType?),
            };

            if (licenseType == null)
                return new LicenseError("Wrong units version, license can't be activated!");

            SetLicenseType(licenseType.Value);

            return licenseType.Value;
        }

        /// <summary>
        /// With no key argument, the key saved for the connected VLM/VLS pair is used instead. The
        /// stored key is then parsed. If it carries unit IDs, they must match the connected pair
        /// after normalization, and decryption uses the key's IDs; otherwise it uses the connected
        /// units' addresses.
        /// </summary>
        public bool ActivateKey(string key = null)
        {
            if (IsDisabled) return false;

            var vlmId = Models.Devices.Instance.VLM.FormattedAddress;
            var vlsId = Models.Devices.Instance.VLS.FormattedAddress;
            var savedKey = FindSavedLicense(vlmId, vlsId);
            key ??= savedKey.Key;
            // Covers both an explicit empty key and no saved key for this pair.
            if (key == "" || key == null) return false;

            if (!ParseLicenseKey(key).TryPick(out var keyData, out _)) return false;
            if (keyData.HasUnitIds && !AreUnitIdsCurrentPair(keyData, vlmId, vlsId)) return false;

            var activatedVlmId = keyData.HasUnitIds ? keyData.VlmId : vlmId;
            var activatedVlsId = keyData.HasUnitIds ? keyData.VlsId : vlsId;
            return ActivateKeyData(keyData, activatedVlmId, activatedVlsId);
        }
        
        /// <summary>
        /// Accepts only the 44-character form, because the unit IDs needed for decryption must come
        /// from the key itself.
        /// </summary>
        public bool ActivateKeyWithoutConnectedUnits(string key)
        {
            if (IsDisabled) return false;

            if (!ParseExtendedLicenseKey(key).TryPick(out var keyData, out _)) return false;

            return ActivateKeyData(keyData, keyData.VlmId, keyData.VlsId);
        }

        /// <summary>
        /// True only for a well-formed 24-character key; extended and invalid keys both return
        /// false.
        /// </summary>
        public bool IsOriginalKey(string key)
        {
            return ParseLicenseKey(key).TryPick(out var keyData, out _) && !keyData.IsExtendedKey;
        }

        /// <summary>
        /// Requires an extended key that names the currently selected unit in either the VLM or the
        /// VLS slot; decryption then uses both IDs from the key.
        /// </summary>
        public bool ActivateKeyForCurrentDevice(string key)
        {
            if (IsDisabled) return false;

            if (!TryGetCurrentDeviceLicenseData(out var currentId, out _)) return false;
            if (!ParseLicenseKey(key).TryPick(out var keyData, out _)) return false;
            if (!keyData.IsExtendedKey) return false;
            if (!IsUnitIdInLicenseKey(currentId, keyData)) return false;

            return ActivateKeyData(keyData, keyData.VlmId, keyData.VlsId);
        }

        /// <summary>
        /// The current unit's type decides which slot its address fills, and secondUnitId fills the
        /// other. For example, a current Vls unit gives vlmId = secondUnitId. CreateLicenseKeyData
        /// then requires both IDs to be 10 hex characters.
        /// </summary>
        public bool ActivateOriginalKeyForCurrentDevice(string originalKey, string secondUnitId)
        {
            if (IsDisabled) return false;

            if (!TryGetCurrentDeviceLicenseData(out var currentId, out var currentType)) return false;

            string vlmId, vlsId;
            switch (currentType)
            {
                case Libraries.TelmeZaAlgorithms.VlDeviceType.Vlm:
                    vlmId = currentId;
                    vlsId = secondUnitId;
                    break;
                case Libraries.TelmeZaAlgorithms.VlDeviceType.Vls:
                    vlmId = secondUnitId;
                    vlsId = currentId;
                    break;
                default:
                    return false;
            }

            if (!CreateLicenseKeyData(originalKey, vlmId, vlsId).TryPick(out var keyData, out _)) return false;

            return ActivateKeyData(keyData, keyData.VlmId, keyData.VlsId);
        }

        /// <summary>
        /// Uses the first saved entry that names the current unit in either slot, then checks its
        /// stored IDs and key format again before decrypting.
        /// </summary>
        public bool ActivateSavedKeyForCurrentDevice()
        {
            if (IsDisabled) return false;

            if (!TryGetCurrentDeviceLicenseData(out var currentId, out _)) return false;

            var savedKey = FindSavedLicenseByUnitId(currentId);
            var key = savedKey.Key;
            if (key == null || key == "") return false;

            if (!CreateLicenseKeyData(savedKey.Key, savedKey.VlmId, savedKey.VlsId).TryPick(out var keyData, out _)) return false;

            return ActivateKeyData(keyData, keyData.VlmId, keyData.VlsId);
        }

        /// <summary>
        /// Returns true once decryption succeeds and the key is saved, even if AddFeatures
        /// declines, for example under the Demo tier.
        /// </summary>
        private bool ActivateKeyData(LicenseKeyData keyData, string vlmId, string vlsId)
        {
            if (!DecryptLegacy(keyData.OriginalKey, vlmId, vlsId).TryPick(out var featuresList, out _)) return false;

            SaveLicenseKey(keyData.OriginalKey, vlmId, vlsId);

            AddFeatures(new HashSet<Feature>(featuresList));

            return true;
        }

        /// <summary>
        /// Adds a new entry when no key exists for the pair. If the entry's key or tier differs, it
        /// is removed, updated and added back. An identical entry is left alone.
        /// </summary>
        private void SaveLicenseKey(string key, string vlmId, string vlsId)
        {
            var savedKey = FindSavedLicense(vlmId, vlsId);
            var existedKey = savedKey.Key;
            if (existedKey == null || existedKey == "")
            {
                var newKey = new UnitLicense
                {
                    VlmId = vlmId,
                    VlsId = vlsId,
                    Type = CurrentLicenseType,
                    Key = key
                };
                Licenses.Instance.All.Add(newKey);
            }
            else if (existedKey != key || savedKey.Type != CurrentLicenseType)
            {
                Licenses.Instance.All.Remove(savedKey);

                savedKey.Key = key;
                savedKey.Type = CurrentLicenseType;
                Licenses.Instance.All.Add(savedKey);
            }
            
            // All is reassigned with a copy of itself after the in-place edits.
            Licenses.Instance.All = Licenses.Instance.All.ToList();
        }

        /// <summary>
        /// IDs are compared case-insensitively, so "0a1b..." and "0A1B..." match the same entry;
        /// the first match wins.
        /// </summary>
        private UnitLicense FindSavedLicense(string vlmId, string vlsId)
        {
            return Licenses.Instance.All.FirstOrDefault(savedKey =>
                string.Equals(savedKey.VlmId, vlmId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(savedKey.VlsId, vlsId, StringComparison.OrdinalIgnoreCase));
        }

        private UnitLicense FindSavedLicenseByUnitId(string unitId)
        {
            return Licenses.Instance.All.FirstOrDefault(savedKey =>
                string.Equals(savedKey.VlmId, unitId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(savedKey.VlsId, unitId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The outputs default to an empty ID and the Vlm type. The method fails when no device is
        /// selected or its address is empty.
        /// </summary>
        private bool TryGetCurrentDeviceLicenseData(out string currentId, out Libraries.TelmeZaAlgorithms.VlDeviceType currentType)
        {
            currentId = string.Empty;
            currentType = Libraries.TelmeZaAlgorithms.VlDeviceType.Vlm;

            var currentDevice = Devices.Instance.CurrentDevice;
            if (currentDevice == null) return false;

            currentId = currentDevice.FormattedAddress;
            currentType = currentDevice.Type;

            return !string.IsNullOrEmpty(currentId);
        }

        private bool IsUnitIdInLicenseKey(string unitId, LicenseKeyData keyData)
        {
            return string.Equals(keyData.VlmId, unitId, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(keyData.VlsId, unitId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes the connected addresses through the same normalization as the key's IDs (trim,
        /// upper-case, letter O to zero). It fails if either address is not exactly 10 hex
        /// characters.
        /// </summary>
        private bool AreUnitIdsCurrentPair(LicenseKeyData keyData, string currentVlmId, string currentVlsId)
        {
            if (!CreateLicenseKeyData(keyData.OriginalKey, currentVlmId, currentVlsId).TryPick(out var currentPairKeyData, out _))
            {
                return false;
            }

            return string.Equals(keyData.VlmId, currentPairKeyData.VlmId, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(keyData.VlsId, currentPairKeyData.VlsId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empties the saved keys and drops key-unlocked features, while keeping the current tier.
        /// </summary>
        public void ClearLicenses()
        {
            Licenses.Instance.All = new List<UnitLicense>();
            RemoveFeatures();
        }

        /// <summary>
        /// Switches to the Basic tier, which also discards any key-unlocked features.
        /// </summary>
        public void RefreshLicense()
        {
            SetLicenseType(LicenseType.Basic);
        }
        
        /// <summary>
        /// HasLicenseKey is cleared because any new tier starts from its built-in features only.
        /// </summary>
        private void SetLicenseType(LicenseType licenseType)
        {
            CurrentLicenseType = licenseType;
            HasLicenseKey = false;
            Features = new FeatureRegistry(LicenseFeaturesMapping[licenseType], this);
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Under Demo, or with no decoded features, nothing changes and false is returned. For
        /// example, Master with decoded {SmartDistance, ThermalGrowth} keeps ThermalGrowth, drops
        /// the advanced-only SmartDistance, and adds Master's five built-in features.
        /// </summary>
        private bool AddFeatures(HashSet<Feature> features)
        {
            if (CurrentLicenseType == LicenseType.Demo)
                return false;

            if (features == null || features?.Count == 0) 
                return false;

            var featuresToDelete = CurrentLicenseType switch {
                LicenseType.Basic => FeaturesOnlyForAdvanced.Concat(FeaturesOnlyForMaster),
                LicenseType.Master => FeaturesOnlyForAdvanced,
                _ => Enumerable.Empty<Feature>()
            };
            features.ExceptWith(featuresToDelete);

            HasLicenseKey = true;
            
            features.ExceptWith(featuresToDelete);
            features.UnionWith(LicenseFeaturesMapping[CurrentLicenseType]);

            Features = new FeatureRegistry(features, this);
            OnChanged?.Invoke();
            return true;
        }
        
        /// <summary>
        /// Under Demo this does nothing; otherwise it reverts to the tier's built-in features.
        /// </summary>
        private void RemoveFeatures()
        {
            if (CurrentLicenseType == LicenseType.Demo)
                return;

            HasLicenseKey = false;
            Features = new FeatureRegistry(LicenseFeaturesMapping[CurrentLicenseType], this);
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Only raises OnChanged. The effect shows through FeatureRegistry.Has, which reads IsDemo
        /// on every call.
        /// </summary>
        public void SetDemo(bool isDemo)
        {
            IsDemo = isDemo;
            OnChanged?.Invoke();
        }
        
        
        /// <summary>
        /// The length after trimming selects the format: 24 characters is an original key, 44 is an
        /// extended key with unit IDs, and anything else is rejected. Null or whitespace input is
        /// reported as empty.
        /// </summary>
        public static VLResult<LicenseKeyData, LicenseError> ParseLicenseKey(string key)
        {
            string normalized = NormalizeLicenseKey(key);
            if (string.IsNullOrEmpty(normalized))
                return new LicenseError("License key is empty");

            if (normalized.Length == OriginalLicenseKeyLength)
            {
                if (!IsOriginalLicenseKeyFormatValid(normalized))
                    return new LicenseError("Invalid original license key format");

                return new LicenseKeyData(normalized);
            }

            if (normalized.Length == ExtendedLicenseKeyLength)
                return ParseExtendedLicenseKey(normalized);

            return new LicenseError("Unsupported license key format");
        }

        /// <summary>
        /// Layout is characters 0–9 for the VLM ID, 10–19 for the VLS ID, and 20–43 for the
        /// original key. Null input normalizes to an empty string and fails the length check.
        /// </summary>
        public static VLResult<LicenseKeyData, LicenseError> ParseExtendedLicenseKey(string key)
        {
            string normalized = NormalizeLicenseKey(key);
            if (normalized.Length != ExtendedLicenseKeyLength)
                return new LicenseError("Invalid extended license key format");

            var vlmId = NormalizeHeadId(normalized[..HeadIdLength]);
            var vlsId = NormalizeHeadId(normalized.Substring(HeadIdLength, HeadIdLength));
            var originalKey = normalized[(HeadIdLength * 2)..];

            return CreateLicenseKeyData(originalKey, vlmId, vlsId, isExtendedKey: true);
        }

        /// <summary>
        /// Builds data that is never marked as extended, even though it carries unit IDs.
        /// </summary>
        public static VLResult<LicenseKeyData, LicenseError> CreateLicenseKeyData(string originalKey, string vlmId, string vlsId)
        {
            return CreateLicenseKeyData(originalKey, vlmId, vlsId, isExtendedKey: false);
        }

        /// <summary>
        /// IDs are upper-cased and have the letter O replaced with zero before the check, so "
        /// 0a1bo2c3d4 " becomes "0A1B02C3D4" and passes.
        /// </summary>
        private static VLResult<LicenseKeyData, LicenseError> CreateLicenseKeyData(string originalKey, string vlmId, string vlsId, bool isExtendedKey)
        {
            string normalizedOriginalKey = NormalizeLicenseKey(originalKey);
            string normalizedVlmId = NormalizeHeadId(vlmId);
            string normalizedVlsId = NormalizeHeadId(vlsId);

            if (!IsCompleteHeadId(normalizedVlmId) || !IsCompleteHeadId(normalizedVlsId))
                return new LicenseError("Incorrect IDs");
            if (!IsOriginalLicenseKeyFormatValid(normalizedOriginalKey))
                return new LicenseError("Invalid original license key format");

            return new LicenseKeyData(normalizedOriginalKey, normalizedVlmId, normalizedVlsId, isExtendedKey);
        }

        /// <summary>
        /// Uses the addresses of the currently connected VLM and VLS units as the IDs.
        /// </summary>
        private static VLResult<List<Feature>, LicenseError> DecryptLegacy(string license) {
            return DecryptLegacy(license, Devices.Instance.VLM.FormattedAddress, Devices.Instance.VLS.FormattedAddress);
        }
        /// <summary>
        /// Checks a 24-character Base64 licence against the two unit IDs and returns the feature
        /// list encoded in it. Any exception, for example invalid Base64, is returned as a
        /// LicenseError carrying the exception message.
        /// </summary>
        public static VLResult<List<Feature>, LicenseError> DecryptLegacy(string license, string vlmID, string vlsID) {
            try {
                if (license == null)
                    return new LicenseError("legacy license length is less then 16");
                
                var sha256 = SHA256.Create();

                var originalLo = Convert.FromBase64String(license);

                if (originalLo.Length != TRIMMED_LENGTH)
                    return new LicenseError("legacy license length is less then 16");

                // Only the 10-character minimum is checked; longer IDs contribute more bytes to
                // the hash input.
                if (vlmID.Length < HeadIdLength || vlsID.Length < HeadIdLength)
                    return new LicenseError("Incorrect IDs, length is less then 10");

                var originalHash = new byte[12];

                {
                    // The first four characters of each ID are skipped, and each remaining
                    // character is truncated to one byte. Two 10-character IDs give 6 + 6 = 12
                    // bytes, which are hashed into the 32-byte hashKey.
                    var vlIdsByteMassive = vlmID[4..].ToArray().Select(el => (byte) el);
                    var xmlIdsByteMassive = vlsID[4..].ToArray().Select(el => (byte) el);

                    originalHash = vlIdsByteMassive.Concat(xmlIdsByteMassive).ToArray();
                }

                var hashKey = sha256.ComputeHash(originalHash);

                if (hashKey.Length != KEY_LENGTH)
                    return new LicenseError("Something went wrong. Incorrect encryption length");

                var features = new byte[8];
                var bb = new byte[KEY_LENGTH];

                // Each feature byte is the hash byte XORed with the licence byte at the same
                // position, so the eight positions listed here carry the encoded feature bits.
                features[0] = (byte) (hashKey[8] ^ originalLo[8]);
                features[1] = (byte) (hashKey[10] ^ originalLo[10]);
                features[2] = (byte) (hashKey[12] ^ originalLo[12]);
                features[3] = (byte) (hashKey[14] ^ originalLo[14]);
                features[4] = (byte) (hashKey[1] ^ originalLo[1]);
                features[5] = (byte) (hashKey[3] ^ originalLo[3]);
                features[6] = (byte) (hashKey[5] ^ originalLo[5]);
                features[7] = (byte) (hashKey[7] ^ originalLo[7]);

                // XORing the hash byte again cancels it, so each of these equals the licence byte
                // at that position (al is originalLo[1], ar is originalLo[8], and so on).
                byte al = (byte) (hashKey[1] ^ features[4]);
                byte am = (byte) (hashKey[3] ^ features[5]);
                byte an = (byte) (hashKey[5] ^ features[6]);
                byte ap = (byte) (hashKey[7] ^ features[7]);
                byte ar = (byte) (hashKey[8] ^ features[0]);
                byte aS = (byte) (hashKey[10] ^ features[1]);
                byte at = (byte) (hashKey[12] ^ features[2]);
                byte av = (byte) (hashKey[14] ^ features[3]);
                
                // bb is hashKey with the eight feature positions replaced by the corresponding
                // licence bytes.
                for (var i = 0; i < bb.Length; i++) {
                    bb[i] = i switch {
                        1 => al,
                        3 => am,
                        5 => an,
                        7 => ap,
                        8 => ar,
                        10 => aS,
                        12 => at,
                        14 => av,
                        _ => hashKey[i]
                    };
                }
                byte[] cc = sha256.ComputeHash(bb);

                for (var i = 0; i < cc.Length; i++) {
                    cc[i] = i switch {
                        1 => al,
                        3 => am,
                        5 => an,
                        7 => ap,
                        8 => ar,
                        10 => aS,
                        12 => at,
                        14 => av,
                        _ => hashKey[i]
                    };
                }

                // Only the first 16 bytes are kept, so the comparison with the 16-byte licence can
                // match.
                cc = cc.AsSpan(0, 16).ToArray();
                
                if (!cc.SequenceEqual(originalLo))
                    return new LicenseError("Wrong license key. Please check.");
                
                // Reached only when the comparison matches; the eight feature bytes become the
                // feature list.
                return BytesToFeatures(features);
            } catch (Exception ex) {
                return new LicenseError(ex.Message);
            }
        }
        
        /// <summary>
        /// The eight bytes are combined into one 64-bit value through Int64ToBytesConverterUnion.
        /// Each set bit i yields (Feature)i, so a value of 5 (bits 0 and 2) gives SmartAngle and
        /// SmartSpin.
        /// </summary>
        private static List<Feature> BytesToFeatures(byte[] featuresBuffer) {
            var output = new List<Feature>();
            var featuresBundle = new Int64ToBytesConverterUnion(featuresBuffer).IntValue;
            for (var i = 0; i < MAX_FEATURES_COUNT; i++)
            {
                var currentFeature = 1L << i;
                if ((featuresBundle & currentFeature) != 0)
                    output.Add((Feature)i);
            }
            
            return output;
        }

        private static string NormalizeLicenseKey(string value)
        {
            // Null or whitespace input becomes an empty string; otherwise only the surrounding
            // whitespace is removed.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static string NormalizeHeadId(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().ToUpperInvariant().Replace('O', '0');
        }

        /// <summary>
        /// Only upper-case A–F count, so callers upper-case IDs before checking.
        /// </summary>
        private static bool IsHexCharacter(char value)
        {
            return value >= '0' && value <= '9' ||
                   value >= 'A' && value <= 'F';
        }

        private static bool IsCompleteHeadId(string value)
        {
            return value != null && value.Length == HeadIdLength && value.All(IsHexCharacter);
        }

        /// <summary>
        /// Requires exactly 24 characters that decode as Base64 to 16 bytes. Invalid Base64 returns
        /// false instead of throwing.
        /// </summary>
        private static bool IsOriginalLicenseKeyFormatValid(string value)
        {
            if (value.Length != OriginalLicenseKeyLength)
                return false;

            try
            {
                return Convert.FromBase64String(value).Length == TRIMMED_LENGTH;
            }
            catch
            {
                return false;
            }
        }

    }
}
