/*
 * Carries a parsed reply: the decoded status plus either the raw payload bytes or a typed value
 * decoded from them.
 */
using System.Collections.Generic;

namespace API.CommandProtocol
{
    public struct DeviceResponse
    {
        public CommandStatus Status { get; private set; }
        public List<byte> Data { get; private set; }

        public DeviceResponse(CommandStatus status, List<byte> data)
        {
            Status = status;
            Data = data;
        }
    }

    public struct ParsedResponse<T>
    {
        public CommandStatus Status;
        public T Data;

        public ParsedResponse(CommandStatus status, T value)
        {
            Status = status;
            Data = value;
        }

        /// <summary>
        /// Deconstruction yields the status as nullable, although the value given here is always
        /// set.
        /// </summary>
        public void Deconstruct(out CommandStatus? status, out T value)
        {
            status = Status;
            value = Data;
        }
    }
}
