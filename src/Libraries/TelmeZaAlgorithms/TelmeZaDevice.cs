namespace Libraries.TelmeZaAlgorithms
{
    public enum VlDeviceType
    {
        /// <summary>
        /// Means that data in functioin will be used for VLM.
        /// </summary>
        Vlm, 

        /// <summary>
        /// Means that data in functioin will be used for VLS.
        /// </summary>
        Vls,
    
        /// <summary>
        /// Both marks data that applies to both devices.
        /// </summary>
        Both
    }
    /// <summary>
    /// The correction fields default to zero when the struct is left uninitialised.
    /// </summary>
    public struct TelmeZaDevice
    {
        public VlDeviceType Type;
        public float OrthogonalAxesCorrection;
        public float AxesShift;
    }
}
