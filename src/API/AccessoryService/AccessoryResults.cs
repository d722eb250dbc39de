/*
 * Value types that tag an outcome or a reading with the id of the accessory it came from. Being
 * readonly structs, they can't be changed after construction.
 */
using Libraries;

namespace API.AccessoryService
{
    public readonly struct AccessoryCommandResult<T>
    {
        public string AccessoryId { get; }
        /// <summary>
        /// Holds either a value or a Failure, so outcomes from different accessories can be kept
        /// apart by AccessoryId.
        /// </summary>
        public VLResult<T, Failure> Result { get; }

        public AccessoryCommandResult(string accessoryId, VLResult<T, Failure> result)
        {
            AccessoryId = accessoryId;
            Result = result;
        }
    }

    public readonly struct AccessorySample<T>
    {
        public string AccessoryId { get; }
        public T Value { get; }
        public long RequestedAtMs { get; }
        public long ReceivedAtMs { get; }

        public AccessorySample(string accessoryId, T value, long requestedAtMs, long receivedAtMs)
        {
            AccessoryId = accessoryId;
            Value = value;
            RequestedAtMs = requestedAtMs;
            ReceivedAtMs = receivedAtMs;
        }
    }
}
