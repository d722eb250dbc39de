namespace API
{
    public class LicenseError : Libraries.Failure
    {
        private const string NAME = "LicenseService";

        /// <summary>
        /// A null name falls back to NAME, and the type defaults to Error.
        /// </summary>
        public LicenseError(string message, Libraries.FailureType type = Libraries.FailureType.Error, string name = null)
            : base(name ?? NAME, message, type) { }
    }
}
