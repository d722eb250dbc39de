/*
 * Serializable, inspector-editable settings for one simulated device: rotation, signal imitation
 * parameters, battery, connection quality, laser value and distance. The Range attributes only
 * limit the Unity inspector sliders; values assigned from code are not clamped. The defaults give
 * a full battery, excellent connection and a distance of 100.
 */
using API.DeviceService;
using System;
using System.ComponentModel;
using UnityEngine;

namespace Models
{
    [Serializable]
    public class MockDevice
    {
        [Range(-360, 360)]
        public float rotation;

        [Header("Real data imitation")]
        public float amplitude;
        [Range(0, 360)]
        [Description("Phase in degrees")]
        public float phase;
        [Range(-1.5f, 1.5f)] 
        public float rndAmplitudeFactor;
        [Range(-14.33f, 14.33f)] 
        public float laserSpikeFactor;
        [Range(0, 1)]
        public float laserSpikeProbability;
        [Range(-15f, 15f)] 
        public float rndPhaseFactor;
        [Range(-128, 128)] 
        public float inclinometerCorrection;
        [Range(-128, 128)] 
        
        public float orthogonalCorrection;
        
        [Range(0, 100)]
        public float battery = 100;
        public BluetoothConnectionQulaity connectionQaulity = BluetoothConnectionQulaity.Excellent;
        [Range(-14.33f, 14.33f)]
        public float laserValue = 1.25f;
        [Range(80, 1000)]
        public float distance = 100;
        [Range(0, 1)] 
        public float rndAmplitudeProbability = 1;
    }
}
