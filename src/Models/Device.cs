/*
 * Holds the observable state of one measuring unit: address, firmware, battery, link quality, raw
 * inclinometer cos/sin values and the latest laser reading, most of them marked [Atom]. Angle is
 * never stored. It is derived from Cos and Sin through a TelmeZaDevice snapshot built from Type
 * and the two correction fields, and SetAngle runs the reverse conversion. BindClient checks that
 * the client's role matches Type and that the client is Ready before storing it and setting
 * IsConnected. UnbindClient clears the client only for the same instance.
 */
using System;
using UniMob;
using UniMob.Core;

using API.DeviceService;

using Libraries.TelmeZaAlgorithms;

using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;

namespace Models
{
    public class Device : ILifetimeScope
    {
        public Lifetime Lifetime { get; }

        public VlDeviceType Type { get; private set; }
        public string FormattedType => Type.ToString().ToUpper();

        [Atom] public string Address { get; set; } = "";
        [Atom] public string Firmware { get; set; } = "";
        public DeviceFirmwareVersion FirmwareVersion { get; set; }
        /// <summary>
        /// Demo, Basic5 and Advanced firmware count as a new unit, and every other version returns
        /// false.
        /// </summary>
        public bool IsNewUnit
        {
            get
            {
                return FirmwareVersion switch
                {
                    DeviceFirmwareVersion.Demo => true,
                    DeviceFirmwareVersion.Basic5 => true,
                    DeviceFirmwareVersion.Advanced => true,
                    _ => false,
                };
            }
        }
        /// <summary>
        /// Only Demo and Advanced qualify, so Basic5 is a new unit without advanced features, and
        /// HasDistanceCheck follows this value.
        /// </summary>
        public bool SupportsAdvancedFeatures
        {
            get
            {
                return FirmwareVersion switch
                {
                    DeviceFirmwareVersion.Demo => true,
                    DeviceFirmwareVersion.Advanced => true,
                    _ => false
                };
            }
        }
        public bool HasDistanceCheck => SupportsAdvancedFeatures;
        [Atom] public string FormattedIDAndFirmware { get; set; } = "";
        public string FormattedAddress => DevicesService.FormatUnitId(Address);

        [Atom] public UnitClient Client { get; private set; } = null;
        [Atom] public bool IsConnected { get; private set; } = false;
        /// <summary>
        /// -1 marks a battery level that has not yet been reported.
        /// </summary>
        [Atom] public float Battery { get; set; } = -1;
        [Atom] public BluetoothConnectionQulaity ConnectionQuality { get; set; } = BluetoothConnectionQulaity.None;

        [Atom] public short Cos { get; set; } = 0;
        [Atom] public short Sin { get; set; } = 0;

        /// <summary>
        /// Depends on Type, OrthogonalAxesCorrection and AxesShift as well as Cos and Sin, but the
        /// two correction values are plain fields, not [Atom] properties.
        /// </summary>
        [Atom]
        public double Angle
        {
            get
            {
                return ConvertDeviceInclinometerDataToDegrees(this.ToVLDevice(), Cos, Sin);
            }
        }

        [Atom] public double LaserValue { get; set; } = 0;
        [Atom] public MeasurementQuality LaserQuality { get; set; } = MeasurementQuality.Unreliable;

        public float OrthogonalAxesCorrection = 0;
        public float AxesShift = 0;

        internal AngleVibrationFilterSinCos SinCosFilter = new();

        public Device(Lifetime lifetime, VlDeviceType type)
        {
            this.Type = type;
            this.Lifetime = lifetime;
        }

        #region public methods
        public void SetType(VlDeviceType deviceType)
        {
            this.Type = deviceType;
        }

        /// <summary>
        /// Only Vlm and Vls map to a role, so any other Type throws. A role mismatch or a client
        /// that is not Ready also throws, and in every failure Client and IsConnected stay as they
        /// were.
        /// </summary>
        public void BindClient(UnitClient client)
        {
            if (client is null)
                throw new ArgumentNullException(nameof(client));

            UnitRole expectedRole;
            switch (Type)
            {
                case Libraries.TelmeZaAlgorithms.VlDeviceType.Vlm:
                    expectedRole = UnitRole.Vlm;
                    break;
                case Libraries.TelmeZaAlgorithms.VlDeviceType.Vls:
                    expectedRole = UnitRole.Vls;
                    break;
                default:
                    throw new InvalidOperationException($"Device type '{Type}' cannot be bound to one unit client.");
            }

            if (client.Role != expectedRole)
                throw new InvalidOperationException($"Unit role '{client.Role}' does not match device type '{Type}'.");

            if (client.State != UnitClientState.Ready)
                throw new InvalidOperationException($"Unit '{client.PeripheralId}' is not ready.");

            Client = client;
            IsConnected = true;
        }

        /// <summary>
        /// Compares by reference, so a client from an earlier binding cannot disconnect the current
        /// one and gets false instead. Passing null while no client is bound returns true.
        /// </summary>
        public bool UnbindClient(UnitClient client)
        {
            if (!ReferenceEquals(Client, client))
                return false;

            Client = null;
            IsConnected = false;

            return true;
        }

        /// <summary>
        /// Builds a new snapshot on each call, so later changes to Type or the corrections only
        /// take effect on the next conversion.
        /// </summary>
        public TelmeZaDevice ToVLDevice()
        {
            return new TelmeZaDevice()
            {
                Type = Type,
                OrthogonalAxesCorrection = this.OrthogonalAxesCorrection,
                AxesShift = AxesShift,
            };
        }

        /// <summary>
        /// Inverse of Angle: the degrees are converted with the same device snapshot, and both raw
        /// components are overwritten.
        /// </summary>
        public void SetAngle(float angle)
        {
            var (cos, sin) = ConvertDegreesToCosSin(ToVLDevice(), angle);
            Cos = cos;
            Sin = sin;
        }
        #endregion
    }
}
