/*
 * Lazily creates one shared Accessories object whose construction wires a new BLE transport into a
 * dial-indicator service that uses the Rc6621A protocol profile.
 */
using API.AccessoryService.DialIndicators;
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine;

namespace API.AccessoryService
{
    public sealed class Accessories
    {
        private static Accessories _instance;
        public static Accessories Instance => _instance ??= new Accessories();
        public DialIndicatorsService DialIndicators { get; private set; }

        private Accessories() =>
            Initialize();

        public void Initialize()
        {
            // Repeated calls keep the existing service and transport instead of building new ones.
            if (DialIndicators != null)
                return;

            var transport = new BleAccessoryTransport();
            DialIndicators = new DialIndicatorsService(transport, DialIndicatorProtocol.Rc6621AProfile);
        }
    }

}
