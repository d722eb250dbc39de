/*
 * Declares the license editions and the license types the application distinguishes.
 */
namespace API
{
    public enum LicenseEdition
    {
        Standard,
        EllaTro
    }

    public enum LicenseType
    {
        Demo,
        Basic,
        Master,
        Advanced,
        Custom
    }
}
