/*
 * Decodes and encodes unit measurement payloads. MeasureData is the 9-byte reply of a single
 * measure command. SingleMeasureData is the 12-byte record reused inside FinalMeasureDataPackage
 * batches and IntermediateMeasureData progress replies. MeasureStatus and MeasureSettings map
 * individual flag bits to booleans, and the angle helpers pass the raw inclinometer pair to the
 * TelmeZaAlgorithms library. Multi-byte fields are read LowByte first, and for Pro units the laser
 * reading is inverted against LASER_MAX_VALUE.
 */
using System;
using System.Collections.Generic;
using API.CommandProtocol;
using Libraries;
using TelmeZaAlgorithms = Libraries.TelmeZaAlgorithms;

namespace API.UnitCommands
{
    public static class CommandStatusExtensions
    {
        /// <summary>
        /// Copies only the three quality flags; IsMaxPoints and IsTimeout stay false.
        /// </summary>
        public static MeasureStatus ToMeasureStatus(this CommandStatus status) => new MeasureStatus
        {
            IsCentralPointInZone = status.IsCentralPointInZone,
            IsOverflow = status.IsOverflow,
            IsMarkerNormal = status.IsMarkerNormal
        };
    }

    public struct MeasureSettings
    {
        public bool CalibrateValues;
        public bool AverageAngle;
        public bool AverageLaserValue;

        private const byte CALIBRATE_VALUES_BIT = 1 << 0;
        private const byte AVERAGE_ANGLE_BIT = 1 << 1;
        private const byte AVERAGE_LASER_VALUE_BIT = 1 << 2;

        /// <summary>
        /// Bits 0, 1 and 2 follow the three flags; for example, CalibrateValues and
        /// AverageLaserValue together give 0b101 = 5.
        /// </summary>
        public byte AsByte() 
        {
            return (byte)((byte)((byte)(CalibrateValues ? CALIBRATE_VALUES_BIT : 0) | (AverageAngle ? AVERAGE_ANGLE_BIT : 0)) | (AverageLaserValue ? AVERAGE_LASER_VALUE_BIT : 0));
        }
}

public struct MeasureData
    {
        private const short LASER_MAX_VALUE = 28668;

        /// <summary>
        /// 1 + 2 + 3 × 2 = 9 bytes: MLevel, then center, then x, y and z.
        /// </summary>
        public const int CMD_RESPONSE_LENGTH = sizeof(byte) + sizeof(short) + sizeof(short) * 3;

        public byte MLevel { get; private set; }
        public short Center { get; private set; }

        // facade to separate fields
        private short _x;
        private short _y;
        private short _z;

        /// <summary>
        /// x and y form the raw inclinometer cos/sin pair that the angle is computed from; z is not
        /// used by the angle helpers.
        /// </summary>
        public (short cos, short sin) CosSin => (_x, _y);

        public double Angle(Libraries.TelmeZaAlgorithms.TelmeZaDevice device) => TelmeZaAlgorithms.TelmeZaAlgorithms.ConvertDeviceInclinometerDataToDegrees(device, _x, _y);
        
        public static VLResult<MeasureData, API.DeviceService.BluetoothError> FromBytes(List<byte> bytes, bool isPro = false)
        {
            if(bytes.Count != CMD_RESPONSE_LENGTH)
                return new API.DeviceService.BluetoothError($"DeviceCommand: Measure result struct can only be made from {CMD_RESPONSE_LENGTH} bytes. Bytes received {bytes.Count}");

            // For Pro units the stored Center is LASER_MAX_VALUE minus the raw reading, so a raw
            // 1000 gives 27668.
            short originalLaserValue = new BytesConverterUnion2 { LowByte = bytes[1], HighByte = bytes[2] }.ShortValue;

            return new MeasureData
            {
                MLevel = bytes[0],
                Center = (short)(isPro ? LASER_MAX_VALUE - originalLaserValue : originalLaserValue),
                _x = new BytesConverterUnion2 { LowByte = bytes[3], HighByte = bytes[4] }.ShortValue,
                _y = new BytesConverterUnion2 { LowByte = bytes[5], HighByte = bytes[6] }.ShortValue,
                _z = new BytesConverterUnion2 { LowByte = bytes[7], HighByte = bytes[8] }.ShortValue
            };
        }

        /// <summary>
        /// Builds a reply without hardware. The library turns the angle into a cos/sin pair, and
        /// the laser value is shifted by the upper laser bound, scaled by 1000 and floored.
        /// </summary>
        public static MeasureData FromMock(TelmeZaAlgorithms.TelmeZaDevice device, double laserValue, double angle)
        {
            var (cos, sin) = TelmeZaAlgorithms.TelmeZaAlgorithms.ConvertDegreesToCosSin(device, angle);

            return new MeasureData
            {
                MLevel = 0xaa,
                Center = (short)Math.Floor((laserValue + Models.Measurement.LASER_VALUE_BOUNDARY.max) * 1000),
                _x = cos,
                _y = sin,
                _z = 0
            };
        }

        /// <summary>
        /// Writes the same 9-byte layout that FromBytes reads, but with Center as stored, so a Pro
        /// reading is written already inverted.
        /// </summary>
        public List<byte> AsBytes()
        {
            BytesConverterUnion2 center = new BytesConverterUnion2
            {
                ShortValue = Center
            };

            BytesConverterUnion2 x = new BytesConverterUnion2
            {
                ShortValue = _x
            };

            BytesConverterUnion2 y = new BytesConverterUnion2
            {
                ShortValue = _y
            };

            BytesConverterUnion2 z = new BytesConverterUnion2
            {
                ShortValue = _z
            };

            return new List<byte>()
            {
                MLevel,
                center.LowByte,
                center.HighByte,
                x.LowByte,
                x.HighByte,
                y.LowByte,
                y.HighByte,
                z.LowByte,
                z.HighByte,
            };
        }

        public TelmeZaAlgorithms.UnitMeasurement ToUnitMeasurement(TelmeZaAlgorithms.TelmeZaDevice device)
        {
            // Center is read as thousandths, so 1500 becomes a LaserValue of 1.5.
            return new TelmeZaAlgorithms.UnitMeasurement
            {
                LaserValue = Center / 1000.0,
                Cos = _x,
                Sin = _y
            };
        }

        /// <summary>
        /// Returns a copy in which only the given fields change; null keeps the current value.
        /// </summary>
        public MeasureData With(short? x = null, short? y = null, short? z = null, byte? mLevel = null, short? center = null)
        {
            return new MeasureData
            {
                _x = x ?? _x,
                _y = y ?? _y,
                _z = z ?? _z,
                MLevel = mLevel ?? MLevel,
                Center = center ?? Center,
            };
        }
    }

    public struct MeasureStatus
    {
        public bool IsMaxPoints;
        public bool IsTimeout;
        public bool IsCentralPointInZone;
        public bool IsOverflow;
        public bool IsMarkerNormal;
        /// <summary>
        /// The raw byte is kept only for ToString.
        /// </summary>
        private byte _status;

        /// <summary>
        /// Bits 2, 4 and 5 are not decoded.
        /// </summary>
        private const byte MAX_POINTS = 1 << 0;
        private const byte TIMEOUT = 1 << 1;
        private const byte CENTRAL_POSITION_IN_ZONE = 1 << 3;
        private const byte OVERFLOW = 1 << 6;
        private const byte MARKER_NORMAL = 1 << 7;

        /// <summary>
        /// Normal quality also requires the central point to be in zone; the standard-measurement
        /// check ignores the zone.
        /// </summary>
        public bool IsNormalQuality => IsMarkerNormal && !IsOverflow && IsCentralPointInZone;
        public bool IsAcceptableForStandardMeasurement => IsMarkerNormal && !IsOverflow;

        /// <summary>
        /// Always gives a normal-quality status; only the max-points and timeout flags vary.
        /// </summary>
        public static MeasureStatus MockStatus(bool isMax = false, bool isTimeout = false)
        {
            return new MeasureStatus
            {
                IsMaxPoints = isMax,
                IsTimeout = isTimeout,
                IsCentralPointInZone = true,
                IsOverflow = false,
                IsMarkerNormal = true
            };
        }

        /// <summary>
        /// For example, 0x88 sets bits 3 and 7, so the marker is normal and the central point is in
        /// zone, and IsNormalQuality is true.
        /// </summary>
        public MeasureStatus(byte status)
        {
            IsMaxPoints = (status & MAX_POINTS) == MAX_POINTS;
            IsTimeout = (status & TIMEOUT) == TIMEOUT;
            IsCentralPointInZone = (status & CENTRAL_POSITION_IN_ZONE) == CENTRAL_POSITION_IN_ZONE;
            IsOverflow = (status & OVERFLOW) == OVERFLOW;
            IsMarkerNormal = (status & MARKER_NORMAL) == MARKER_NORMAL;
            _status = status;
        }

        public override string ToString()
        {
            // The status is printed in binary without leading zeros, so 0x88 shows as 10001000.
            return string.Format("MEAS_STS: {0} -> MAX_POINTS: {1}, TIMEOUT: {2}, CENTRAL_POSITION: {3}, OVERFLOW: {4}, MARKER_NORMAL: {5}",
                Convert.ToString(_status, toBase: 2), IsMaxPoints, IsTimeout, IsCentralPointInZone, IsOverflow, IsMarkerNormal);
        }
    }

    public struct SingleMeasureData
    {
        private const short LASER_MAX_VALUE = 28668;

        /// <summary>
        /// 1 + 2 + 3 × 2 + 1 + 2 = 12 bytes per record.
        /// </summary>
        public const byte BYTES = sizeof(byte) + sizeof(short) + sizeof(short) * 3 + sizeof(byte) + sizeof(ushort);

        public MeasureStatus Status;
        public short X;
        public short Y;
        public short Z;
        public short Center;
        public byte MLevel;
        public ushort Distance;

        //facades
        public (short cos, short sin) CosSin => (X, Y);
        public (double cos, double sin) RealCosSin(Libraries.TelmeZaAlgorithms.TelmeZaDevice device) => TelmeZaAlgorithms.TelmeZaAlgorithms.CalculateRealCosSin(device, X, Y);
        public double Angle(Libraries.TelmeZaAlgorithms.TelmeZaDevice device) => TelmeZaAlgorithms.TelmeZaAlgorithms.ConvertDeviceInclinometerDataToDegrees(device, X, Y);

        /// <summary>
        /// Needs at least 12 bytes and does not check the length. Status is at 0, center at 1–2,
        /// MLevel at 3, X, Y and Z at 4–9, and the unsigned distance at 10–11. MLevel comes after
        /// the center here, whereas MeasureData puts it first.
        /// </summary>
        public static SingleMeasureData FromBytes(Span<byte> bytes, bool isPro = false)
        {
            short originalLaserValue = new BytesConverterUnion2 { LowByte = bytes[1], HighByte = bytes[2] }.ShortValue;

            return new SingleMeasureData
            {
                Status = new MeasureStatus(bytes[0]),
                Center = (short)(isPro ? LASER_MAX_VALUE - originalLaserValue : originalLaserValue),
                MLevel = bytes[3],
                X = new BytesConverterUnion2 { LowByte = bytes[4], HighByte = bytes[5] }.ShortValue,
                Y = new BytesConverterUnion2 { LowByte = bytes[6], HighByte = bytes[7] }.ShortValue,
                Z = new BytesConverterUnion2 { LowByte = bytes[8], HighByte = bytes[9] }.ShortValue,
                Distance = new BytesConverterUnion2 { LowByte = bytes[10], HighByte = bytes[11] }.UshortValue
            };
        }
    }

    public struct FinalMeasureDataPackage
    {
        public const int MAX_DATA_COUNT = 50;
        private const int MEASURE_DATA_OFFSET = 2;

        public byte PackageId;
        public byte DataCount;
        public List<SingleMeasureData> Data;

        public const int SIZE_OF = 604; // do not remove
        public static VLResult<FinalMeasureDataPackage, Failure> FromBytes(byte[] bytes)
        {
            // bytes[1] only sizes the list. The loop parses every 12-byte record after the 2-byte
            // header, whatever DataCount says.
            var measureDataList = new List<SingleMeasureData>(bytes[1]);

            // The length after the header must be a multiple of 12, because a slice ending past
            // the array throws. For example, 26 bytes give records at offsets 2 and 14.
            for (int i = MEASURE_DATA_OFFSET; i < bytes.Length; i += SingleMeasureData.BYTES)
            {
                measureDataList.Add(SingleMeasureData.FromBytes(bytes[i..(i + SingleMeasureData.BYTES)]));
            }

            return new FinalMeasureDataPackage
            {
                PackageId = bytes[0],
                DataCount = bytes[1],
                Data = measureDataList,
            };
        }
    }

    public struct IntermediateMeasureData
    {
            /// <summary>
            /// 12 bytes for the last record, a 2-byte point count and a command code byte: 15 bytes
            /// in total.
            /// </summary>
            public const int BYTES = SingleMeasureData.BYTES + sizeof(short) + sizeof(byte);
        public SingleMeasureData LastMeasure;
        public short PointsCount;
        public byte CmdCode;

        public static VLResult<IntermediateMeasureData, API.DeviceService.BluetoothError> FromBytes(byte[] bytes)
        {
            if(bytes.Length != BYTES)
                return new API.DeviceService.BluetoothError($"DeviceCommand: Measure result struct can only be made from {BYTES} bytes. Bytes received {bytes.Length}");
            
            return new IntermediateMeasureData
            {
                LastMeasure = SingleMeasureData.FromBytes(bytes[..SingleMeasureData.BYTES]),
                PointsCount = new BytesConverterUnion2 {LowByte = bytes[SingleMeasureData.BYTES ], HighByte = bytes[SingleMeasureData.BYTES + 1]}.ShortValue,
                CmdCode = bytes[SingleMeasureData.BYTES + 2]
            };
        }

        /// <summary>
        /// Center is set directly from laserValue, without Pro inversion; CmdCode, MLevel and
        /// Distance stay zero.
        /// </summary>
        public static IntermediateMeasureData FromMock(TelmeZaAlgorithms.TelmeZaDevice device, short laserValue, double angle, short pointsCount)
        {
            var (cos, sin) = TelmeZaAlgorithms.TelmeZaAlgorithms.ConvertDegreesToCosSin(device, angle);

            return new IntermediateMeasureData
            {
                LastMeasure = new SingleMeasureData { Status = MeasureStatus.MockStatus(), Center = laserValue, X = cos, Y = sin, Z = 0 }, PointsCount = pointsCount
            };
        }
    }
}
