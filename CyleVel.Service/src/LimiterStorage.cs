/*
 * Persists per-user limiter profiles in one DPAPI-encrypted JSON file with a rotating backup, in a
 * machine-wide data folder. Public methods take an exclusive lock and delegate to WithoutLock
 * internals, which a caller holding AcquireExclusiveLock can chain to load, change and save in one
 * critical section. Every read reloads the whole store from disk and returns copies; there is no
 * in-memory cache. When no profiles file exists, legacy global config and state files are read and
 * parked in the store for the first user profile created.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace CyleVel.Service;

/// <summary>
/// UserKey is the case-sensitive dictionary key for a profile. UserName is only a display value and
/// is refreshed when it differs.
/// </summary>
public readonly record struct PrintUserIdentity(
    string UserKey,
    string UserName);

public class LimiterStorage
{
    private readonly ILogger<LimiterStorage> _logger;

    /// <summary>
    /// Fixed extra entropy passed to both Protect and Unprotect. Data written with one value cannot
    /// be read back with another.
    /// </summary>
    private const string AdditionalEntropy =
        "CyleVel|SecureStorage|v1";

    /// <summary>
    /// Machine-wide folder shared with the history database. Each .dat file has a .backup.dat
    /// sibling that the fallback read uses.
    /// </summary>
    private static readonly string DataDirectory =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "GPL",
            "Data");

    private static readonly string ConfigFilePath =
        Path.Combine(DataDirectory, "config.dat");

    private static readonly string ConfigBackupFilePath =
        Path.Combine(DataDirectory, "config.backup.dat");

    private static readonly string StateFilePath =
        Path.Combine(DataDirectory, "state.dat");

    private static readonly string StateBackupFilePath =
        Path.Combine(DataDirectory, "state.backup.dat");

    private static readonly string ProfilesFilePath =
        Path.Combine(DataDirectory, "profiles.dat");

    private static readonly string ProfilesBackupFilePath =
        Path.Combine(DataDirectory, "profiles.backup.dat");

    /// <summary>
    /// Writes property names and enum names in camelCase, so ResetPeriod.Daily is stored as
    /// "daily". allowIntegerValues still accepts enums written as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new()
        {
            PropertyNamingPolicy =
                JsonNamingPolicy.CamelCase,
            Converters =
            {
                new JsonStringEnumConverter(
                    JsonNamingPolicy.CamelCase,
                    allowIntegerValues: true)
            }
        };

    public LimiterStorage(ILogger<LimiterStorage> logger)
    {
        _logger = logger;
    }

    public int GetProfileCount()
    {
        // Even read-only access takes the exclusive lock, because loading can itself write when
        // the legacy migration runs.
        using var _ = AcquireExclusiveLock();

        return LoadProfileStoreWithoutLock().Profiles.Count;
    }

    public UserLimiterProfile LoadUserProfile(
        PrintUserIdentity identity)
    {
        // Loading may add or rename the profile and save the store, so it needs the same exclusive
        // lock as writes.
        using var _ = AcquireExclusiveLock();

        return LoadUserProfileWithoutLock(identity);
    }

    public void SaveUserProfile(
        UserLimiterProfile profile)
    {
        using var _ = AcquireExclusiveLock();

        SaveUserProfileWithoutLock(profile);
    }

    /// <summary>
    /// Returns how many profiles were reset. For example, 3 profiles with one crossing into a new
    /// day yields 1 and one save, while 0 skips the write.
    /// </summary>
    public int ApplyAutomaticResets(
        DateTimeOffset now)
    {
        using var _ = AcquireExclusiveLock();

        var store = LoadProfileStoreWithoutLock();
        var changedProfiles = 0;

        foreach (var profile in store.Profiles.Values)
        {
            var wasReset = AutomaticResetPolicy.ApplyIfNeeded(
                profile.Config,
                profile.State,
                now);

            if (wasReset)
            {
                changedProfiles++;
            }
        }

        if (changedProfiles > 0)
        {
            SaveProfileStoreWithoutLock(store);
        }

        return changedProfiles;
    }

    public UserLimiterProfile LoadSnapshotForUser(
        PrintUserIdentity identity)
    {
        using var _ = AcquireExclusiveLock();

        return LoadUserProfileWithoutLock(identity);
    }

    /// <summary>
    /// The returned handle must be disposed to release the lock. Callers in this class hold it with
    /// using for the whole method.
    /// </summary>
    internal IDisposable AcquireExclusiveLock(
        CancellationToken cancellationToken = default)
        => StorageFileLock.Acquire(cancellationToken);

    /// <summary>
    /// Expects the caller to hold the lock. Creates a profile for an unknown key, consuming pending
    /// legacy data if any, or updates a changed display name, and saves the store only in those two
    /// cases. It then returns a detached copy, so edits have no effect until SaveUserProfile.
    /// </summary>
    internal UserLimiterProfile LoadUserProfileWithoutLock(
        PrintUserIdentity identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.UserKey);

        var store = LoadProfileStoreWithoutLock();
        var changed = false;

        if (!store.Profiles.TryGetValue(identity.UserKey, out var profile))
        {
            profile = CreateProfile(store, identity);
            store.Profiles[identity.UserKey] = profile;
            changed = true;
        }
        else if (!string.Equals(
                     profile.UserName,
                     identity.UserName,
                     StringComparison.Ordinal))
        {
            profile.UserName = identity.UserName;
            changed = true;
        }

        if (changed)
        {
            SaveProfileStoreWithoutLock(store);
        }

        return CloneProfile(profile);
    }

    /// <summary>
    /// Expects the caller to hold the lock. Rejects negative limits or counts before touching disk,
    /// then reloads the store and replaces only this key's entry, so other profiles and pending
    /// legacy data on disk are kept.
    /// </summary>
    internal void SaveUserProfileWithoutLock(
        UserLimiterProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(profile.UserKey);

        if (profile.Config.MaxPages < 0)
        {
            throw new InvalidDataException(
                "El límite máximo de páginas no puede ser negativo.");
        }

        if (profile.State.UsedPages < 0)
        {
            throw new InvalidDataException(
                "La cantidad de páginas utilizadas no puede ser negativa.");
        }

        var store = LoadProfileStoreWithoutLock();
        store.Profiles[profile.UserKey] = CloneProfile(profile);
        SaveProfileStoreWithoutLock(store);
    }

    /// <summary>
    /// If either the profiles file or its backup exists, the store is loaded from them, and it
    /// throws when both are unreadable without falling back to legacy data. Otherwise a store is
    /// built from the legacy files and saved at once, so later calls find the profiles file and
    /// skip this step.
    /// </summary>
    private LimiterProfileStore LoadProfileStoreWithoutLock()
    {
        if (File.Exists(ProfilesFilePath) ||
            File.Exists(ProfilesBackupFilePath))
        {
            var store = LoadEncryptedWithBackup<LimiterProfileStore>(
                ProfilesFilePath,
                ProfilesBackupFilePath);

            // Guards against JSON that sets profiles to null, so callers can index the dictionary
            // directly.
            store.Profiles ??=
                new Dictionary<string, UserLimiterProfile>();

            return store;
        }

        var migratedStore = CreateStoreFromLegacyData();

        SaveProfileStoreWithoutLock(migratedStore);

        return migratedStore;
    }

    /// <summary>
    /// Both legacy files must be readable. If either fails, a warning is logged and an empty store
    /// without pending legacy data is returned, so new profiles start disabled.
    /// </summary>
    private LimiterProfileStore CreateStoreFromLegacyData()
    {
        var store = new LimiterProfileStore();

        try
        {
            var legacyConfig =
                LoadEncryptedWithBackup<LimiterConfig>(
                    ConfigFilePath,
                    ConfigBackupFilePath);

            var legacyState =
                LoadEncryptedWithBackup<LimiterState>(
                    StateFilePath,
                    StateBackupFilePath);

            // The migrated config is forced to enabled and to schema 2, whatever its stored values
            // were.
            legacyConfig.SchemaVersion = 2;
            legacyConfig.IsEnabled = true;

            store.LegacyProfilePending = true;
            store.LegacyConfig = legacyConfig;
            store.LegacyState = legacyState;

            _logger.LogInformation(
                "Se preparó la migración de la configuración global al " +
                "primer perfil de usuario detectado.");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "No había una configuración global recuperable. Los perfiles " +
                "nuevos se crearán con la limitación desactivada.");
        }

        return store;
    }

    /// <summary>
    /// The first profile created after migration inherits the legacy config and state. The pending
    /// fields are cleared in the same store so no later profile gets them; this takes effect once
    /// the caller saves the store.
    /// </summary>
    private static UserLimiterProfile CreateProfile(
        LimiterProfileStore store,
        PrintUserIdentity identity)
    {
        if (store.LegacyProfilePending &&
            store.LegacyConfig is not null &&
            store.LegacyState is not null)
        {
            var profile = new UserLimiterProfile
            {
                UserKey = identity.UserKey,
                UserName = identity.UserName,
                Config = CloneConfig(store.LegacyConfig),
                State = CloneState(store.LegacyState)
            };

            store.LegacyProfilePending = false;
            store.LegacyConfig = null;
            store.LegacyState = null;

            // El perfil transferido permanece activo.
            // Se toma el límite, el período de reseteo y el historial
            // de páginas consumidas de la configuración anterior.
            return profile;
        }

        // Any other new user gets a disabled, manual-reset profile with zero pages and a reset
        // time of now.
        return new UserLimiterProfile
        {
            UserKey = identity.UserKey,
            UserName = identity.UserName,
            Config = new LimiterConfig
            {
                SchemaVersion = 2,
                IsEnabled = false,
                MaxPages = 0,
                ResetPeriod = ResetPeriod.Manual,
                BlockWhenPageCountUnknown = false
            },
            State = new LimiterState
            {
                SchemaVersion = 1,
                UsedPages = 0,
                LastResetUtc = DateTimeOffset.UtcNow
            }
        };
    }

    private void SaveProfileStoreWithoutLock(
        LimiterProfileStore store)
    {
        SaveEncryptedFile(
            store,
            ProfilesFilePath,
            ProfilesBackupFilePath);
    }

    /// <summary>
    /// A missing or corrupt primary file is logged and the backup is tried instead. If both fail,
    /// an InvalidOperationException wraps the backup's error.
    /// </summary>
    private T LoadEncryptedWithBackup<T>(
        string primaryPath,
        string backupPath)
    {
        try
        {
            return ReadEncryptedFile<T>(primaryPath);
        }
        catch (Exception firstException)
        {
            _logger.LogWarning(
                firstException,
                "No se pudo leer el archivo principal {FilePath}. " +
                "Se intentará usar la copia de seguridad.",
                primaryPath);
        }

        try
        {
            var valueFromBackup =
                ReadEncryptedFile<T>(backupPath);

            _logger.LogWarning(
                "Se recuperaron correctamente los datos desde la copia " +
                "de seguridad {BackupPath}.",
                backupPath);

            return valueFromBackup;
        }
        catch (Exception secondException)
        {
            _logger.LogError(
                secondException,
                "No se pudo leer ni el archivo principal ni su copia de seguridad.");

            throw new InvalidOperationException(
                "No se pudieron recuperar los datos protegidos del servicio.",
                secondException);
        }
    }

    /// <summary>
    /// Decrypts with the machine-scope key and the fixed entropy, then deserializes. A file holding
    /// JSON null throws InvalidDataException.
    /// </summary>
    private static T ReadEncryptedFile<T>(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(
                "No se encontró el archivo protegido.",
                filePath);
        }

        var encryptedData = File.ReadAllBytes(filePath);

        var entropy =
            System.Text.Encoding.UTF8.GetBytes(AdditionalEntropy);

        byte[]? decryptedData = null;

        try
        {
            decryptedData =
                ProtectedData.Unprotect(
                    encryptedData,
                    entropy,
                    DataProtectionScope.LocalMachine);

            var value =
                JsonSerializer.Deserialize<T>(
                    decryptedData,
                    JsonOptions);

            if (value is null)
            {
                throw new InvalidDataException(
                    "El archivo protegido no contiene datos válidos.");
            }

            return value;
        }
        finally
        {
            // The ciphertext, entropy and plaintext buffers are wiped whether the read succeeds or
            // throws.
            CryptographicOperations.ZeroMemory(encryptedData);
            CryptographicOperations.ZeroMemory(entropy);

            if (decryptedData is not null)
            {
                CryptographicOperations.ZeroMemory(decryptedData);
            }
        }
    }

    /// <summary>
    /// Writes to a .tmp file first. When the primary exists, File.Replace swaps the new file in and
    /// moves the old primary to the backup, so after saving A then B the primary holds B and the
    /// backup holds A.
    /// </summary>
    private static void SaveEncryptedFile<T>(
        T value,
        string primaryPath,
        string backupPath)
    {
        Directory.CreateDirectory(DataDirectory);

        var jsonBytes =
            JsonSerializer.SerializeToUtf8Bytes(
                value,
                JsonOptions);

        var entropy =
            System.Text.Encoding.UTF8.GetBytes(AdditionalEntropy);

        var encryptedData =
            ProtectedData.Protect(
                jsonBytes,
                entropy,
                DataProtectionScope.LocalMachine);

        var temporaryPath =
            primaryPath + ".tmp";

        try
        {
            File.WriteAllBytes(temporaryPath, encryptedData);

            if (File.Exists(primaryPath))
            {
                File.Replace(
                    temporaryPath,
                    primaryPath,
                    backupPath);
            }
            else
            {
                // On the first save there is nothing to rotate, so the new file becomes both
                // primary and backup.
                File.Move(temporaryPath, primaryPath);
                File.Copy(
                    primaryPath,
                    backupPath,
                    overwrite: true);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(jsonBytes);
            CryptographicOperations.ZeroMemory(entropy);
            CryptographicOperations.ZeroMemory(encryptedData);

            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// The copies share no objects with the loaded store. CloneConfig always writes schema 2, while
    /// CloneState keeps the stored version.
    /// </summary>
    private static UserLimiterProfile CloneProfile(
        UserLimiterProfile profile)
        => new()
        {
            UserKey = profile.UserKey,
            UserName = profile.UserName,
            Config = CloneConfig(profile.Config),
            State = CloneState(profile.State)
        };

    private static LimiterConfig CloneConfig(
        LimiterConfig config)
        => new()
        {
            SchemaVersion = 2,
            IsEnabled = config.IsEnabled,
            MaxPages = config.MaxPages,
            ResetPeriod = config.ResetPeriod,
            BlockWhenPageCountUnknown = config.BlockWhenPageCountUnknown
        };

    private static LimiterState CloneState(
        LimiterState state)
        => new()
        {
            SchemaVersion = state.SchemaVersion,
            UsedPages = state.UsedPages,
            LastResetUtc = state.LastResetUtc
        };
}
