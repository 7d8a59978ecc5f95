/*
 * Calls LicenseValidator directly. A licence signed by the test signer passes against that
 * signer's own public key until its expiry date, while the product key from
 * LicensePublicKeyProvider gives a separate message for a missing file, a foreign signature and
 * text that is not JSON.
 */
using CyleVel.Licensing;

namespace CyleVel.Tests;

public class LicensingTests
{
    [Fact]
    public void SignedLicenceIsValidUntilItExpires()
    {
        using var signer = new TestLicenseSigner();

        // Validated against the signer's own public key, so only the expiry date decides the
        // outcome.
        LicenseValidationResult valid = LicenseValidator.ValidateLicenseJson(
            signer.Sign("{\"customer\":\"Empresa Demo\",\"expiresUtc\":\"2099-01-01T00:00:00Z\"}"),
            signer.PublicKeyPem);
        LicenseValidationResult expired = LicenseValidator.ValidateLicenseJson(
            signer.Sign("{\"customer\":\"Empresa Demo\",\"expiresUtc\":\"2020-01-01T00:00:00Z\"}"),
            signer.PublicKeyPem);

        Assert.Equal((true, "Empresa Demo"), (valid.IsValid, valid.Payload?.Customer));
        Assert.False(expired.IsValid);
        // The message goes on to state the expiry.
        Assert.StartsWith("La licencia venció el", expired.Message);
    }

    [Fact]
    public void TheProductKeyRefusesAMissingFileAForeignSignatureAndMalformedJson()
    {
        string productKey = LicensePublicKeyProvider.GetPublicKeyPem();
        using var signer = new TestLicenseSigner();

        // A fresh GUID file name guarantees the file does not exist.
        Assert.Equal(
            "El producto no está activado. Seleccioná el archivo de licencia para activarlo.",
            LicenseValidator.ValidateLicenseFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat"), productKey).Message);
        Assert.Equal(
            "La firma de la licencia no es válida.",
            LicenseValidator.ValidateLicenseJson(signer.Sign("{\"customer\":\"Empresa Demo\"}"), productKey).Message);
        Assert.Equal(
            "El archivo de licencia no tiene un formato válido.",
            LicenseValidator.ValidateLicenseJson("no es una licencia", productKey).Message);
    }
}
