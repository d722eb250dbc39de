/*
 * Failure subtype named Unit that carries the caller's message and failure type.
 */
using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace API.DeviceService
{
    public class UnitError : Failure
    {
        private const string NAME = "Unit";

        public UnitError(string? message, FailureType type) : base(NAME, message, type)
        {
        }

        /// <summary>
        /// Prefixes the enum name of type to Name; each call adds another prefix.
        /// </summary>
        public void AttachUnitType(VlDeviceType type)
        {
            Name = type + Name;
        }
    }
}
