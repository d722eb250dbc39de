/*
 * Builds outgoing command frames and checks incoming response frames for the device protocol. A
 * Command holds an ID and a payload, and AsBytes lays them out as the ID, the payload length, the
 * payload bytes and a one-byte additive checksum. ParseResponse checks the length and checksum of
 * a received frame and splits off the leading status byte. It returns the bytes between the status
 * and the checksum as a DeviceResponse, or a failure.
 */
using API.DeviceService;
using System;
using System.Collections.Generic;
using System.Linq;
using Libraries;

namespace API.CommandProtocol
{
    public readonly struct Command
    {
        private readonly byte _id;
        private readonly List<byte> _data;

        public byte ID => _id;
        /// <summary>
        /// A default Command has a null list, so this property and FirstDataByte fall back to an
        /// empty list and 0.
        /// </summary>
        public IReadOnlyList<byte> Data => _data ?? new List<byte>();
        public byte FirstDataByte => _data is null || _data.Count == 0 ? (byte)0 : _data[0];

        public Command(byte id, List<byte> data = null)
        {
            _id = id;
            _data = data ?? new List<byte>();
        }

        private static IEnumerable<byte> GetCommandBytes(byte command, IReadOnlyCollection<byte> data)
        {
            // The checksum is the byte-wrapped sum of every frame byte before it: ID 0x10 with
            // data 01 02 gives 0x10+1+2+2 = 0x15, so the frame is 10 02 01 02 15.
            var checkSum = (byte)(data.Aggregate(command, (current, b) => (byte)(current + b)) + data.Count);

            var result = new List<byte> { command, (byte)data.Count };
            if (data.Count > 0) result.AddRange(data);
            result.Add(checkSum);
            return result.ToArray();
        }

        public static VLResult<DeviceResponse, Failure> ParseResponse(byte[] response, int expectedLength, byte cmdId)
        {
            if (response == null || response.Length == 0)
            {
                return new DeviceServiceError(
                    $"Can't parse command({cmdId:x}) response! Expected {expectedLength} bytes, received 0",
                    FailureType.Error);
            }

            var status = new CommandStatus(response[0]);

            if (response.Length != expectedLength)
            {
                // A two-byte reply with the error bit set means the unit rejected the command, so
                // it is reported as a UnitError instead of a length mismatch.
                if (response.Length == 2 && status.IsError)
                {
                    return new UnitError(
                        $"Wrong checksum or command({cmdId:x}). Check command and try again",
                        FailureType.Error);
                }

                return new DeviceServiceError(
                    $"Command({cmdId:x}) wrong response length. expected: {expectedLength}, received: {response.Length}, bytes: {BitConverter.ToString(response)}",
                    FailureType.Error);
            }

            byte expectedChecksum = 0;
            // The sum wraps mod 256. For the reply 01 05 06, 01+05 = 06 matches the last byte, the
            // status is 01 and the data is 05.
            for (var i = 0; i < response.Length - 1; i++)
                expectedChecksum += response[i];

            if (expectedChecksum != response.Last())
            {
                return new DeviceServiceError(
                    $"Command({cmdId:x}) response checksum error. {expectedChecksum} != {response.Last()}, bytes: {BitConverter.ToString(response)}",
                    FailureType.Error);
            }

            var data = response.Length > 2
                ? response.ToList().GetRange(1, response.Length - 2)
                : new List<byte>();

            return new DeviceResponse(status, data);
        }

        public IEnumerable<byte> AsBytes()
        {
            return GetCommandBytes(_id, _data);
        }
    }
}
