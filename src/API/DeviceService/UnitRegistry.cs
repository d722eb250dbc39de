/*
 * Keeps at most one UnitClient per peripheral ID and builds VLM/VLS pairs from those clients. The
 * first request for a peripheral fixes its role, and a later request with another role throws.
 * Unit sets are reused when the same two client instances are asked for again, and one of them may
 * be marked active. Nothing here removes clients or sets.
 */
using API.Bluetooth;
using System;
using System.Collections.Generic;

namespace API.DeviceService
{
    /// <summary>
    /// Owns canonical unit clients for the session. Screens can observe and use them, but should not disconnect them directly.
    /// </summary>
    public sealed class UnitRegistry
    {
        private readonly IBlePlatformAdapter _adapter;
        private readonly Dictionary<PeripheralId, UnitClient> _clients = new();
        private readonly List<UnitSet> _unitSets = new();

        public IReadOnlyCollection<UnitClient> Clients => _clients.Values;
        public IReadOnlyList<UnitSet> UnitSets => _unitSets;
        public UnitSet? ActiveUnitSet { get; private set; }

        public UnitRegistry(IBlePlatformAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        }

        public UnitClient GetOrCreateClient(PeripheralId peripheralId, UnitRole role)
        {
            // PeripheralId wraps a string, and empty or whitespace values are rejected before the
            // dictionary is touched.
            if (string.IsNullOrWhiteSpace(peripheralId.Value))
                throw new ArgumentException("Peripheral ID cannot be empty.", nameof(peripheralId));

            if (_clients.TryGetValue(peripheralId, out var client))
            {
                if (client.Role != role)
                    throw new InvalidOperationException($"Unit '{peripheralId}' is already registered as {client.Role}.");

                return client;
            }

            client = new UnitClient(_adapter, peripheralId, role);
            _clients.Add(peripheralId, client);
            return client;
        }

        public bool TryGetClient(PeripheralId peripheralId, out UnitClient client)
        {
            return _clients.TryGetValue(peripheralId, out client!);
        }

        public UnitSet GetOrCreateUnitSet(PeripheralId vlmPeripheralId, PeripheralId vlsPeripheralId)
        {
            if (vlmPeripheralId == vlsPeripheralId)
                throw new ArgumentException("VLM and VLS must use different peripherals.");

            // Both roles are checked before either client is created, so a mismatch on the VLS ID
            // throws without leaving a new VLM client registered.
            ValidateKnownRole(vlmPeripheralId, UnitRole.Vlm);
            ValidateKnownRole(vlsPeripheralId, UnitRole.Vls);

            var vlm = GetOrCreateClient(vlmPeripheralId, UnitRole.Vlm);
            var vls = GetOrCreateClient(vlsPeripheralId, UnitRole.Vls);

            // Sets are matched by client instance, and the dictionary keeps one instance per ID,
            // so the same ID pair returns the same set. The scan is linear in the number of sets.
            foreach (var unitSet in _unitSets)
            {
                if (ReferenceEquals(unitSet.Vlm, vlm) && ReferenceEquals(unitSet.Vls, vls))
                    return unitSet;
            }

            var newSet = new UnitSet(vlm, vls);
            _unitSets.Add(newSet);
            return newSet;
        }

        public UnitSet SelectUnitSet(PeripheralId vlmPeripheralId, PeripheralId vlsPeripheralId)
        {
            ActiveUnitSet = GetOrCreateUnitSet(vlmPeripheralId, vlsPeripheralId);
            return ActiveUnitSet;
        }

        /// <summary>
        /// Only drops the selection; the set and its clients stay registered and their connection
        /// state is untouched.
        /// </summary>
        public void ClearActiveUnitSet()
        {
            ActiveUnitSet = null;
        }

        private void ValidateKnownRole(PeripheralId peripheralId, UnitRole expectedRole)
        {
            if (_clients.TryGetValue(peripheralId, out var client) && client.Role != expectedRole)
                throw new InvalidOperationException($"Unit '{peripheralId}' is already registered as {client.Role}.");
        }
    }
}
