/*
 * Checks the license file at a fixed path under common application data against the public key
 * supplied by LicensePublicKeyProvider.
 */
using CyleVel.Licensing;

namespace CyleVel.Service;

internal static class ServiceLicenseGuard
{
    private static readonly string LicenseFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GPL",
        "Data",
        "license.dat");

    public static LicenseValidationResult Validate()
    {
        try
        {
            string publicKeyPem = LicensePublicKeyProvider.GetPublicKeyPem();

            return LicenseValidator.ValidateLicenseFile(
                LicenseFilePath,
                publicKeyPem);
        }
        catch
        {
            // Any exception, whether from reading the key or from validating, becomes an invalid
            // result, so Validate does not throw.
            return LicenseValidationResult.Invalid(
                "No se pudo validar la licencia del producto.");
        }
    }
}
