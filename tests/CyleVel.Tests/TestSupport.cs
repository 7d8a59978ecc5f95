/*
 * Test helpers for code that touches machine-wide and process-wide state. SharedStateTest clears
 * the shared data folder and the security registry key before each test and restores both in
 * Dispose. SpoolFolder lays out per-printer job files and publishes its root through the
 * WINSPOOL_STUB_DIR environment variable. TestLicenseSigner makes a fresh RSA key, exports its
 * public half as PEM and wraps signed payloads in JSON. Ui runs WinForms code on an STA thread and
 * answers any modal window it opens. Test parallelization is turned off for the assembly because
 * these helpers share that state.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleVel.Tests;

/// <summary>
/// Moves the shared data folder and the admin password values aside for one test, and puts them
/// back afterwards, so each test starts with neither and leaves the machine as it found it.
/// </summary>
public abstract class SharedStateTest : IDisposable
{
    protected static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GPL", "Data");

    private const string CompanyKeyPath = @"Software\Evriria Hard & Soft";

    private const string SecurityKeyPath = CompanyKeyPath + @"\CyleVel\Security";

    /// <summary>
    /// The backup sits beside the data folder under a fixed suffix, so finding it at construction
    /// means an earlier run never reached Dispose.
    /// </summary>
    private static readonly string BackupDirectory = DataDirectory + ".before-tests";

    private static readonly string GplDirectory = Path.GetDirectoryName(DataDirectory)!;

    /// <summary>
    /// Null when the security key was absent, and then Dispose recreates nothing; otherwise
    /// SetValue(name, object) restores each value, with its kind taken from the .NET type.
    /// </summary>
    private readonly Dictionary<string, object>? savedRegistryValues;

    private readonly bool companyKeyExisted;

    /// <summary>
    /// Field initializers run before the constructor body, and the constructor never creates the
    /// GPL folder, so this records whether the parent folder was there before the test.
    /// </summary>
    private readonly bool gplDirectoryExisted = Directory.Exists(GplDirectory);

    protected SharedStateTest()
    {
        if (Directory.Exists(BackupDirectory))
        {
            // A run that was stopped midway left the machine's folder aside: only its own is dropped.
            if (Directory.Exists(DataDirectory))
            {
                Directory.Delete(DataDirectory, true);
            }
        }
        else if (Directory.Exists(DataDirectory))
        {
            // The real data is moved aside rather than deleted, so Dispose can move it back
            // unchanged.
            Directory.Move(DataDirectory, BackupDirectory);
        }

        using (RegistryKey? company = Registry.LocalMachine.OpenSubKey(CompanyKeyPath))
        {
            // Lets Dispose remove the whole company key when the test created it, so no empty
            // parent key is left behind.
            companyKeyExisted = company is not null;
        }

        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(SecurityKeyPath))
        {
            savedRegistryValues = key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name)!);
        }

        // The false argument keeps this from throwing when the key does not exist.
        Registry.LocalMachine.DeleteSubKeyTree(SecurityKeyPath, false);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep database files open, and that would make the
        // recursive delete below fail.
        SqliteConnection.ClearAllPools();

        if (Directory.Exists(DataDirectory))
        {
            Directory.Delete(DataDirectory, true);
        }

        if (Directory.Exists(BackupDirectory))
        {
            Directory.Move(BackupDirectory, DataDirectory);
        }
        else if (!gplDirectoryExisted && Directory.Exists(GplDirectory))
        {
            // This delete is not recursive, so it only succeeds once the folder is empty after the
            // data folder has been removed.
            Directory.Delete(GplDirectory);
        }

        // If the company key existed before the test, only the security key is dropped. Otherwise
        // the whole company key is removed.
        Registry.LocalMachine.DeleteSubKeyTree(companyKeyExisted ? SecurityKeyPath : CompanyKeyPath, false);

        if (savedRegistryValues is not null)
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(SecurityKeyPath);

            foreach (var value in savedRegistryValues)
            {
                key.SetValue(value.Key, value.Value);
            }
        }
    }

    /// <summary>
    /// Writes a legacy global file (config.dat or state.dat) as the service's earlier versions did.
    /// </summary>
    protected static void WriteLegacyFile(string fileName, object value)
    {
        Directory.CreateDirectory(DataDirectory);

        // Property names are written in camelCase.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        // The data is encrypted with machine scope and fixed entropy bytes, so reading it back
        // requires those same bytes.
        File.WriteAllBytes(
            Path.Combine(DataDirectory, fileName),
            ProtectedData.Protect(json, Encoding.UTF8.GetBytes("CyleVel|SecureStorage|v1"), DataProtectionScope.LocalMachine));
    }
}

/// <summary>
/// A queue folder for the winspool stand-in (stubs/winspool), named by WINSPOOL_STUB_DIR.
/// </summary>
public sealed class SpoolFolder : IDisposable
{
    public SpoolFolder(params string[] printers)
    {
        // A fresh GUID gives each instance its own root, so leftovers from another test are never
        // seen.
        Root = Path.Combine(Path.GetTempPath(), "cylevel-spool-" + Guid.NewGuid().ToString("N"));

        foreach (string printer in printers)
        {
            Directory.CreateDirectory(Path.Combine(Root, printer));
        }

        // Setting this variable affects the whole process, which is safe only because tests run
        // one at a time.
        Environment.SetEnvironmentVariable("WINSPOOL_STUB_DIR", Root);
    }

    public string Root { get; }

    public void AddJob(string printer, uint jobId, string user, string document, int pages, int copies = 1, byte[]? spoolData = null)
    {
        // When no spool data is given, a fixed four-byte ASCII marker is written instead.
        File.WriteAllBytes(Path.Combine(Root, printer, jobId + ".spl"), spoolData ?? Encoding.ASCII.GetBytes("%!PS"));
        // The job file holds key=value lines ending in \n. For example, AddJob("P1", 7, "u", "d",
        // 3) writes P1/7.spl and P1/7.job containing Pages=3 and Copies=1.
        File.WriteAllText(
            Path.Combine(Root, printer, jobId + ".job"),
            $"User={user}\nDocument={document}\nPages={pages}\nCopies={copies}\n");
    }

    public string JobFile(string printer, uint jobId) => Path.Combine(Root, printer, jobId + ".job");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WINSPOOL_STUB_DIR", null);
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Signs licences with a key pair made for the test; the product's own key has no private half here.
/// </summary>
public sealed class TestLicenseSigner : IDisposable
{
    private readonly RSA rsa = new RSACryptoServiceProvider(2048);

    public TestLicenseSigner()
    {
        // Only the public half is exported, since only the PEM needs it.
        RSAParameters parameters = rsa.ExportParameters(false);

        // This builds an RSAPublicKey as a SEQUENCE of modulus and exponent. Writing them as
        // unsigned integers adds a leading zero byte when the top bit is set.
        var rsaPublicKey = new AsnWriter(AsnEncodingRules.DER);
        using (rsaPublicKey.PushSequence())
        {
            rsaPublicKey.WriteIntegerUnsigned(parameters.Modulus);
            rsaPublicKey.WriteIntegerUnsigned(parameters.Exponent);
        }

        // This builds a SubjectPublicKeyInfo: an algorithm SEQUENCE holding an object identifier
        // with NULL parameters, followed by the RSAPublicKey wrapped in a BIT STRING.
        var subjectPublicKeyInfo = new AsnWriter(AsnEncodingRules.DER);
        using (subjectPublicKeyInfo.PushSequence())
        {
            using (subjectPublicKeyInfo.PushSequence())
            {
                subjectPublicKeyInfo.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                subjectPublicKeyInfo.WriteNull();
            }

            subjectPublicKeyInfo.WriteBitString(rsaPublicKey.Encode());
        }

        // InsertLineBreaks splits the base64 text into 76-character lines between the PEM header
        // and footer.
        PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
                       Convert.ToBase64String(subjectPublicKeyInfo.Encode(), Base64FormattingOptions.InsertLineBreaks) +
                       "\n-----END PUBLIC KEY-----\n";
    }

    public string PublicKeyPem { get; }

    public string Sign(string payloadJson)
    {
        byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
        // This uses PKCS#1 v1.5 padding over a SHA-256 hash of the exact UTF-8 bytes that are
        // embedded below.
        byte[] signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Both fields are base64, which contains no quotes or backslashes, so they can be placed
        // in the JSON text without escaping.
        return $"{{\"payload\":\"{Convert.ToBase64String(payload)}\",\"signature\":\"{Convert.ToBase64String(signature)}\"}}";
    }

    public void Dispose() => rsa.Dispose();
}

/// <summary>
/// Runs WinForms code on a thread of its own. Every modal window that opens meanwhile (a message
/// box or a dialog) is recorded by type and title and answered at once, so no test waits on one.
/// </summary>
public static class Ui
{
    public static List<string> Run(Action action, Func<Form, DialogResult>? answer = null)
    {
        var opened = new List<string>();
        Exception? failure = null;

        var thread = new Thread(() =>
        {
            // The timer ticks only while this thread pumps messages, which ShowDialog, MessageBox
            // and DoEvents all do while action runs.
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // ToList takes a snapshot first, because setting DialogResult closes a modal form
                // and changes OpenForms during enumeration.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    opened.Add(form.GetType().Name + ": " + form.Text);
                    // Without an answer callback, every modal window is cancelled.
                    form.DialogResult = answer?.Invoke(form) ?? DialogResult.Cancel;
                }
            };
            timer.Start();
            // The ??= operator keeps only the first unhandled UI exception.
            Application.ThreadException += (_, error) => failure ??= error.Exception;

            try
            {
                action();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        });

        // WinForms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        // Making it a background thread means a hung UI thread cannot keep the test process alive
        // after the timeout.
        thread.IsBackground = true;
        thread.Start();

        // The wait is limited to 60 seconds.
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "The window did not finish in time.");

        if (failure is not null)
        {
            throw new InvalidOperationException("The WinForms code failed.", failure);
        }

        return opened;
    }

    /// <summary>
    /// Shows the form, lets its Load and Shown handlers run, and returns it.
    /// </summary>
    public static T Show<T>(T form) where T : Form
    {
        form.Show();

        for (int round = 0; round < 5; round++)
        {
            Application.DoEvents();
        }

        return form;
    }

    /// <summary>
    /// Single throws unless exactly one control in the whole subtree has that name, and the cast
    /// throws if its type differs.
    /// </summary>
    public static T Find<T>(Control parent, string name) where T : Control =>
        (T)parent.Controls.Find(name, true).Single();

    public static Button Button(Control parent, string text) =>
        All<Button>(parent).Single(button => button.Text == text);

    /// <summary>
    /// The search walks depth-first, putting each control before its descendants. The parent itself
    /// is never included.
    /// </summary>
    public static IEnumerable<T> All<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().SelectMany(control => All<T>(control).Prepend(control)).OfType<T>();
}
