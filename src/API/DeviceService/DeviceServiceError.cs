/*
 * Failure subtype whose name is always the fixed string DeviceService, with the caller's message
 * and failure type.
 */
using Libraries;

namespace API.DeviceService
{
    public class DeviceServiceError : Failure
    {
        private const string NAME = "DeviceService";

        public DeviceServiceError(string? message, FailureType type) : base(NAME, message, type)
        {
        }
    }
}
