/*
 * Validates and installs the product license file kept in a shared data folder under the common
 * application data directory. Validate checks the installed file against the public key from
 * LicensePublicKeyProvider. InstallLicenseFromFile validates the chosen file's text first and only
 * then copies it into place, through a temporary file and an overwriting move. Both methods turn
 * failures into an invalid LicenseValidationResult with a Spanish message instead of throwing, so
 * callers only need to inspect the result.
 */
using System.Text;
using CyleVel.Licensing;

namespace CyleVel.Admin
{
    internal static class AdminLicenseGuard
    {
        /// <summary>
        /// The temporary files made during installation are also created in this folder, beside
        /// license.dat.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GPL",
            "Data");

        public static readonly string LicenseFilePath = Path.Combine(DataDirectory, "license.dat");

        /// <summary>
        /// Never throws: any exception, including one from fetching the public key, becomes an
        /// invalid result that carries the exception message.
        /// </summary>
        public static LicenseValidationResult Validate()
        {
            try
            {
                string publicKeyPem = LicensePublicKeyProvider.GetPublicKeyPem();
                return LicenseValidator.ValidateLicenseFile(LicenseFilePath, publicKeyPem);
            }
            catch (Exception ex)
            {
                return LicenseValidationResult.Invalid(
                    "No se pudo validar la licencia del producto. Detalle: " + ex.Message);
            }
        }

        public static LicenseValidationResult InstallLicenseFromFile(string sourceLicensePath)
        {
            // A blank path or a missing file is rejected before any key lookup or disk write.
            if (string.IsNullOrWhiteSpace(sourceLicensePath) || !File.Exists(sourceLicensePath))
            {
                return LicenseValidationResult.Invalid(
                    "No se encontró el archivo de licencia seleccionado.");
            }

            // The GUID in "N" format makes the name unique for each call. Keeping the file in the
            // target folder lets the later move act as a rename on the same volume.
            string temporaryPath = Path.Combine(
                DataDirectory,
                ".license-" + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                string licenseContent = File.ReadAllText(sourceLicensePath, Encoding.UTF8);
                string publicKeyPem = LicensePublicKeyProvider.GetPublicKeyPem();
                // The text is validated before anything is written, so an invalid license leaves
                // the installed file untouched.
                LicenseValidationResult validationResult = LicenseValidator.ValidateLicenseJson(
                    licenseContent,
                    publicKeyPem);

                if (validationResult.IsValid == false)
                {
                    return validationResult;
                }

                Directory.CreateDirectory(DataDirectory);
                File.WriteAllText(temporaryPath, licenseContent, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                if (File.Exists(LicenseFilePath))
                {
                    // Resetting the attributes clears flags such as read-only, which could
                    // otherwise make the overwriting move fail.
                    File.SetAttributes(LicenseFilePath, FileAttributes.Normal);
                }

                File.Move(temporaryPath, LicenseFilePath, true);
                return validationResult;
            }
            catch (UnauthorizedAccessException)
            {
                return LicenseValidationResult.Invalid(
                    "No se pudo guardar la licencia por falta de permisos. Cerrá el panel y volvé a abrirlo aceptando la solicitud de permisos de administrador.");
            }
            catch (IOException ex)
            {
                return LicenseValidationResult.Invalid(
                    "No se pudo reemplazar el archivo de licencia. Detalle: " + ex.Message);
            }
            catch (Exception ex)
            {
                return LicenseValidationResult.Invalid(
                    "No se pudo instalar la licencia. Detalle: " + ex.Message);
            }
            finally
            {
                // After a successful move the temporary file no longer exists. Errors while
                // deleting it are ignored so they cannot replace the result.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // No bloquea la operación principal.
                }
            }
        }
    }
}
