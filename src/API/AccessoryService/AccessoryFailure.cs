/*
 * Failure subtype for accessory errors; when no name is passed, it falls back to the shared
 * service name.
 */
using Libraries;

namespace API.AccessoryService
{
    public class AccessoryFailure : Failure
    {
        private const string NAME = "AccessoryService";

        public AccessoryFailure(string message, FailureType type = FailureType.Error, string name = null)
            : base(name ?? NAME, message, type)
        {
        }
    }
}
