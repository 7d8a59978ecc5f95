/*
 * Drives the admin program's real forms and stores end to end. Each test opens forms through Ui,
 * sets controls found by name or type, and clicks buttons by name or caption. Ui.Run returns the
 * windows opened along the way as strings whose part before the first colon is the form's type
 * name. All files live in the DataDirectory that SharedStateTest provides, so a test often writes
 * with the service's classes and reads back with the admin's, or the reverse, to show both
 * programs read the same files the same way. PasswordPolicyTests checks the order of the password
 * rules on its own.
 */
using System.Reflection;
using ClosedXML.Excel;
using CyleVel.Admin;
using CyleVel.Licensing;
using CyleVel.PasswordReset;
using CyleVel.Service;
using Microsoft.Extensions.Logging.Abstractions;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using PdfSharp.Snippets.Font;
using ResetPeriod = CyleVel.Service.ResetPeriod;
using UserLimiterProfile = CyleVel.Service.UserLimiterProfile;

namespace CyleVel.Tests;

/// <summary>
/// Every test starts from the DataDirectory state given by SharedStateTest; the first assertions in
/// several tests rely on it holding no licence, password or profile.
/// </summary>
public class AdminTests : SharedStateTest
{
    /// <summary>
    /// Runs once before the class's first test, so the PDF export in the history test has a
    /// fallback font source when PdfSharp finds no usable system font.
    /// </summary>
    static AdminTests()
    {
        // As GPLAdmin's Program.Main does.
        GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
    }

    /// <summary>
    /// Each call makes a separate storage over the shared data directory, so what one instance
    /// saves can be checked through another.
    /// </summary>
    private static LimiterStorage NewServiceStorage() => new(NullLogger<LimiterStorage>.Instance);

    [Fact]
    public void ActivationDialogShowsWhyAndAnUnsignedLicenceIsRefused()
    {
        // No licence file exists yet, so validation fails, and its message is the text the
        // activation dialog must show.
        LicenseValidationResult validation = AdminLicenseGuard.Validate();
        Assert.False(validation.IsValid);

        Ui.Run(() =>
        {
            using var form = Ui.Show(new ActivationForm(validation.Message));
            Assert.Equal("El producto no está activado. Seleccioná el archivo de licencia para activarlo.", Ui.Find<Label>(form, "lblMessage").Text);
        });

        // A plain-text file is installed first so the test can show that a refused install leaves
        // whatever licence was already there in place.
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(AdminLicenseGuard.LicenseFilePath, "licencia instalada");
        string candidate = Path.GetTempFileName();

        // The test signer's key is not the product key, so this correctly formed licence must fail
        // the signature check against the built-in public key.
        using (var signer = new TestLicenseSigner())
        {
            File.WriteAllText(candidate, signer.Sign("{\"customer\":\"Empresa Demo\"}"));
        }

        LicenseValidationResult result = AdminLicenseGuard.InstallLicenseFromFile(candidate);
        File.Delete(candidate);

        Assert.Equal((false, "La firma de la licencia no es válida."), (result.IsValid, result.Message));
        // The refused candidate did not overwrite or delete the installed file.
        Assert.Equal("licencia instalada", File.ReadAllText(AdminLicenseGuard.LicenseFilePath));
    }

    [Fact]
    public void InitialPasswordFollowsThePolicyAndTheLoginAcceptsIt()
    {
        // Precondition: no admin password is stored yet.
        Assert.False(AdminCredentialStore.IsConfigured());

        List<string> opened = Ui.Run(() =>
        {
            using var form = Ui.Show(new InitialPasswordForm());
            List<TextBox> boxes = Ui.All<TextBox>(form).ToList();

            // "clavecorta" has no uppercase letter, digit or special character, so saving is
            // refused with the "Contraseña no válida" box and nothing is stored.
            boxes[0].Text = boxes[1].Text = "clavecorta";
            Ui.Button(form, "Guardar").PerformClick();
            Assert.False(AdminCredentialStore.IsConfigured());

            // Ten characters with uppercase, lowercase, digits and '#', so every policy rule
            // passes and the form closes with OK.
            boxes[0].Text = boxes[1].Text = "Clave#2026";
            Ui.Button(form, "Guardar").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);

            Login("Equivocada#1");
            Login("Clave#2026");
        });

        // Expected sequence: the policy refusal, then two boxes titled CyleVel, then the main
        // window of type CyleVel that only a successful login opens.
        Assert.Equal(
            [
                "MessageBoxForm: Contraseña no válida",
                "MessageBoxForm: CyleVel",
                "MessageBoxForm: CyleVel",
                "CyleVel: CyleVel"
            ],
            opened);
    }

    [Fact]
    public void MainWindowListsTheKnownUsersAndReachesEveryTool()
    {
        var storage = NewServiceStorage();
        storage.LoadUserProfile(new PrintUserIdentity("S-1-5-21-1001", @"PC\beto"));
        // Saved as beto then ana, yet the list is expected in name order, so the window sorts
        // users rather than keeping storage order.
        storage.LoadUserProfile(new PrintUserIdentity("S-1-5-21-1002", @"PC\ana"));

        List<string> opened = Ui.Run(() =>
        {
            // Qualified from the global root because this type has the same name as the root
            // namespace.
            using var main = Ui.Show(new global::CyleVel.Admin.CyleVel());

            Assert.Equal(
                [@"PC\ana", @"PC\beto"],
                Ui.Find<ListBox>(main, "lstUsers").Items.Cast<WindowsUserIdentity>().Select(user => user.UserName));

            // Buttons are found by caption; each click must open one tool window, recorded in
            // click order.
            foreach (string tool in new[] { "Configurar límites", "Historial", "Seguridad", "Diagnóstico" })
            {
                Ui.Button(main, tool).PerformClick();
            }
        });

        // Only the type name before the colon is compared, whatever text follows it.
        Assert.Equal(["SettingsForm", "HistoryForm", "SecurityForm", "DiagnosticsForm"], opened.Select(window => window.Split(':')[0]));
    }

    [Fact]
    public void SettingsFormLoadsAndSavesTheLimitsThatTheServiceReads()
    {
        var storage = NewServiceStorage();
        var ana = new PrintUserIdentity("S-1-5-21-1002", @"PC\ana");
        // The profile is created through the service's storage with a limit of 30 and left
        // disabled, which is what the form must show on opening.
        UserLimiterProfile stored = storage.LoadUserProfile(ana);
        stored.Config.MaxPages = 30;
        storage.SaveUserProfile(stored);

        List<string> opened = Ui.Run(() =>
        {
            using var form = Ui.Show(new SettingsForm(ana.UserKey, ana.UserName));
            var maxPages = Ui.Find<NumericUpDown>(form, "nudMaxPages");
            var usedPages = Ui.Find<NumericUpDown>(form, "nudUsedPages");
            Assert.Equal((30m, false), (maxPages.Value, Ui.All<CheckBox>(form).Single().Checked));

            Ui.All<CheckBox>(form).Single().Checked = true;
            maxPages.Value = 50;
            // Used pages (60) exceed the new limit (50), so this first save is refused and the
            // stored profile stays disabled, as the next assertion checks.
            usedPages.Value = 60;
            // Index 2 of the reset list maps to Weekly and index 1 of the unknown-pages list to
            // blocking, as the final assertion shows.
            Ui.Find<ComboBox>(form, "cboResetPeriod").SelectedIndex = 2;
            Ui.Find<ComboBox>(form, "cboUnknownPages").SelectedIndex = 1;
            Ui.Find<Button>(form, "btnSave").PerformClick();
            Assert.False(storage.LoadUserProfile(ana).Config.IsEnabled);

            // 5 used pages fit under the 50 limit, so this second save goes through with every
            // other control value kept from before.
            usedPages.Value = 5;
            Ui.Find<Button>(form, "btnSave").PerformClick();
        });

        UserLimiterProfile saved = storage.LoadUserProfile(ana);
        Assert.Equal((true, 50L, 5L, ResetPeriod.Weekly, true), (saved.Config.IsEnabled, saved.Config.MaxPages, saved.State.UsedPages, saved.Config.ResetPeriod, saved.Config.BlockWhenPageCountUnknown));
        // The two save attempts open two dialogs in total.
        Assert.Equal(2, opened.Count);

        // A store that could not be read when the form opened is never overwritten by the form's
        // placeholder values, even once it reads again.
        string profilesPath = Path.Combine(DataDirectory, "profiles.dat");
        // Keeps a readable copy of the store so it can be put back while the form is open.
        byte[] readable = File.ReadAllBytes(profilesPath);
        // Damaging both the main file and its backup leaves the form nothing to load.
        File.WriteAllText(profilesPath, "dañado");
        File.WriteAllText(Path.Combine(DataDirectory, "profiles.backup.dat"), "dañado");

        opened = Ui.Run(() =>
        {
            using var form = Ui.Show(new SettingsForm(ana.UserKey, ana.UserName));
            // The store is readable again before the click, so only the form's own memory of the
            // failed load can stop this save.
            File.WriteAllBytes(profilesPath, readable);
            Ui.Find<Button>(form, "btnSave").PerformClick();
        });

        Assert.Equal(["MessageBoxForm: CyleVel"], opened);
        // The limit saved earlier (50) is still there, so the placeholder values never reached
        // disk.
        Assert.Equal(50L, storage.LoadUserProfile(ana).Config.MaxPages);
    }

    /// <summary>
    /// Both programs' storage lock: nested acquisitions from parallel flows keep the file locked
    /// until the holder lets go, and a flow that inherited a lock released since then takes the
    /// file again instead of going on without it.
    /// </summary>
    [Fact]
    public void StorageLockStaysExclusiveForParallelAndInheritingFlows()
    {
        string lockPath = Path.Combine(DataDirectory, "storage.lock");

        // Tries an exclusive open of the lock file; a held lock makes it throw. A missing file
        // also throws, a subclass of IOException, and counts as not free, so the free checks below
        // also require the file to stay in place after release.
        bool LockIsFree()
        {
            try
            {
                using (new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        // The admin's and the service's lock classes go through identical checks.
        foreach (Func<IDisposable> acquire in new Func<IDisposable>[] { () => CyleVel.Admin.StorageFileLock.Acquire(), () => CyleVel.Service.StorageFileLock.Acquire() })
        {
            // Signals the inheriting task that the outer holding has ended.
            var released = new ManualResetEventSlim();
            Task inheriting;

            using (acquire())
            {
                // Eight workers take and release the lock 20000 times each while the outer holder
                // keeps it; none of these releases may free the file.
                Parallel.For(0, 8, _ =>
                {
                    for (int round = 0; round < 20000; round++)
                    {
                        acquire().Dispose();
                    }
                });

                Assert.False(LockIsFree());

                // Task.Run captures the execution context while the outer lock is held, but the
                // task acquires only after that holding ends, so its acquire must take the file
                // again rather than rely on the lock it inherited.
                inheriting = Task.Run(() =>
                {
                    released.Wait();

                    using (acquire())
                    {
                        Assert.False(LockIsFree());
                    }
                });
            }

            // Disposing the outer holder frees the file even after all the nested acquisitions.
            Assert.True(LockIsFree());
            released.Set();
            inheriting.Wait();
            // The inheriting task's release frees the file too.
            Assert.True(LockIsFree());
        }
    }

    [Fact]
    public void AdminSaveKeepsOtherProfilesAndTheServicesPendingLegacySetting()
    {
        // Legacy single-user files with a string reset period; ServiceTests writes the same
        // setting as a number.
        WriteLegacyFile("config.dat", new { maxPages = 80, resetPeriod = "monthly" });
        WriteLegacyFile("state.dat", new { usedPages = 12, lastResetUtc = DateTimeOffset.UtcNow });
        var storage = NewServiceStorage();
        // The legacy files alone create no profiles.
        Assert.Equal(0, storage.GetProfileCount());

        // Reading through the admin's storage gives ana a disabled, zero-limit profile, so the
        // admin does not take the legacy setting.
        var ana = UserProfileStorage.GetProfile("S-1-5-21-1002", @"PC\ana");
        Assert.Equal((false, 0L), (ana.Config.IsEnabled, ana.Config.MaxPages));
        ana.Config.IsEnabled = true;
        ana.Config.MaxPages = 25;
        UserProfileStorage.SaveProfile(ana);

        // beto is the first user the service loads, so he inherits the legacy setting (80 pages,
        // monthly, 12 used) that the admin's earlier save left pending.
        UserLimiterProfile firstSeen = storage.LoadUserProfile(new PrintUserIdentity("S-1-5-21-1001", @"PC\beto"));

        Assert.Equal((80L, ResetPeriod.Monthly, 12L), (firstSeen.Config.MaxPages, firstSeen.Config.ResetPeriod, firstSeen.State.UsedPages));
        Assert.Equal(25, storage.LoadUserProfile(new PrintUserIdentity("S-1-5-21-1002", @"PC\ana")).Config.MaxPages);
        // Both profiles remain: the service's write kept the one the admin had saved.
        Assert.Equal(2, UserProfileStorage.GetProfiles().Count);
    }

    [Fact]
    public void HistoryFormFiltersTheServiceRowsExportsThemAndDeletesAfterConfirmation()
    {
        var writer = new CyleVel.Service.HistoryRepository();
        writer.Initialize();
        // Rows written by the service: ana's job is permitted at 6 pages, and beto's is blocked
        // with no page count.
        writer.Add(new HistoryRecord { JobId = 1, UserName = @"PC\ana", PrinterName = "Oficina", DocumentName = "Informe.pdf", Pages = 6, Result = "Permitida", Reason = "Dentro del límite configurado." });
        writer.Add(new HistoryRecord { JobId = 2, UserName = @"PC\beto", PrinterName = "Recepcion", DocumentName = "Factura.pdf", Result = "Bloqueada", Reason = "Licencia inválida o no activada." });

        var filter = new HistoryFilter { FromLocalDate = DateTime.Today, ToLocalDate = DateTime.Today, Result = "Permitida" };
        HistoryQueryResult permitted = new CyleVel.Admin.HistoryRepository().Query(filter);
        // The extension is appended so the exporters and ClosedXML get a path ending in .xlsx or
        // .pdf.
        string excel = Path.GetTempFileName() + ".xlsx";
        string pdf = Path.GetTempFileName() + ".pdf";
        HistoryExportService.ExportToExcel(excel, permitted, filter);
        HistoryExportService.ExportToPdf(pdf, permitted, filter);

        using (var workbook = new XLWorkbook(excel))
        {
            // The one permitted document sits at row 10, column 4, and the cell below is empty, so
            // the blocked row was filtered out of the export.
            Assert.Equal(("Informe.pdf", ""), (workbook.Worksheet(1).Cell(10, 4).GetString(), workbook.Worksheet(1).Cell(11, 4).GetString()));
        }

        // Import mode opens the file read-only; the single filtered row fits on one page.
        Assert.Equal(1, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
        File.Delete(excel);
        File.Delete(pdf);

        List<string> opened = Ui.Run(
            () =>
            {
                using var form = Ui.Show(new HistoryForm());
                var grid = Ui.Find<DataGridView>(form, "dgvHistory");
                // With default filters the form shows both of today's rows, 6 permitted pages and
                // 1 blocked job.
                Assert.Equal((2, "6", "1"), (grid.Rows.Count, Ui.Find<Label>(form, "lblPermittedPagesValue").Text, Ui.Find<Label>(form, "lblBlockedValue").Text));

                Ui.Find<ComboBox>(form, "cboResult").SelectedItem = "Bloqueada";
                Ui.Find<Button>(form, "btnApply").PerformClick();
                // Column 3 is the document name; only beto's blocked job is left.
                Assert.Equal("Factura.pdf", grid.Rows.Cast<DataGridViewRow>().Single().Cells[3].Value);

                Ui.Find<Button>(form, "btnDeleteHistory").PerformClick();
                // Confirmation was answered OK, so the rows are deleted and the grid empties.
                Assert.Equal(0, grid.Rows.Count);
            },
            dialog => dialog is DeleteHistoryConfirmationForm ? DialogResult.OK : DialogResult.Cancel);

        Assert.Equal(["DeleteHistoryConfirmationForm", "MessageBoxForm"], opened.Select(window => window.Split(':')[0]));
        // The deletion reached the database, not just the grid.
        Assert.Empty(new CyleVel.Admin.HistoryRepository().Query(new HistoryFilter { FromLocalDate = DateTime.Today, ToLocalDate = DateTime.Today }).Records);
    }

    [Fact]
    public void SecurityFormChangesThePasswordOnlyAfterCheckingTheCurrentOne()
    {
        // Written straight to the store so the form has a current password to check against.
        AdminCredentialStore.SavePassword("Clave#2026");

        Ui.Run(() =>
        {
            using var form = Ui.Show(new SecurityForm());
            Ui.Find<TextBox>(form, "txtCurrentPassword").Text = "Equivocada#1";
            Ui.Find<TextBox>(form, "txtNewPassword").Text = "Nueva#2027";
            Ui.Find<TextBox>(form, "txtConfirmPassword").Text = "Nueva#2027";
            Ui.Find<Button>(form, "btnSavePassword").PerformClick();
            // A wrong current password leaves the stored one unchanged.
            Assert.True(AdminCredentialStore.VerifyPassword("Clave#2026"));

            Ui.Find<TextBox>(form, "txtCurrentPassword").Text = "Clave#2026";
            // The new and confirmation fields still hold their earlier values, so only the current
            // password changes.
            Ui.Find<Button>(form, "btnSavePassword").PerformClick();
        });

        // The change replaces the old password rather than adding a second one.
        Assert.Equal((true, false), (AdminCredentialStore.VerifyPassword("Nueva#2027"), AdminCredentialStore.VerifyPassword("Clave#2026")));
    }

    [Fact]
    public void DiagnosticsListNineChecksWithASummaryAndCopyTheReport()
    {
        string? report = null;

        Ui.Run(() =>
        {
            using var form = Ui.Show(new DiagnosticsForm());

            // One grid row per check, plus a summary label counting errors.
            Assert.Equal(9, Ui.All<DataGridView>(form).Single().Rows.Count);
            Assert.Contains(Ui.All<Label>(form), label => label.Text.Contains("error(es)"));

            Ui.Button(form, "Copiar informe").PerformClick();
            // Read inside Ui.Run so the clipboard is accessed from the same thread the form runs
            // on.
            report = Clipboard.GetText();
        });

        Assert.StartsWith("CyleVel - Diagnóstico del sistema", report);
        // No licence is installed in the test data, so the licence check reports an error.
        Assert.Contains("[Error] Licencia", report);
    }

    [Fact]
    public void DiagnosticsRateTheDataFolderProfilesAndHistoryByWhatTheyFind()
    {
        // Runs every check again on each call; Single throws if the component is missing or listed
        // twice.
        string Level(string component) =>
            SystemDiagnosticsCollector.Run().Single(result => result.Component == component).Level.ToString();

        // Empty data directory: the folder and profiles are errors and the history is a warning.
        Assert.Equal(("Error", "Error", "Warning"), (Level("Carpeta de datos"), Level("Perfiles de usuario"), Level("Historial de impresiones")));

        NewServiceStorage().LoadUserProfile(new PrintUserIdentity("S-1-5-21-1002", @"PC\ana"));
        new CyleVel.Service.HistoryRepository().Initialize();
        // Creating a profile and the history database lifts the folder only to a warning.
        Assert.Equal("Warning", Level("Carpeta de datos"));

        Directory.CreateDirectory(Path.Combine(DataDirectory, "Notifications"));
        // With the Notifications folder present all three checks succeed.
        Assert.Equal(("Success", "Success", "Success"), (Level("Carpeta de datos"), Level("Perfiles de usuario"), Level("Historial de impresiones")));
    }

    [Fact]
    public void PasswordResetStoresAPasswordThatTheAdminLoginAccepts()
    {
        Ui.Run(() =>
        {
            using var form = Ui.Show(new PasswordResetForm());
            List<TextBox> boxes = Ui.All<TextBox>(form).ToList();
            boxes[0].Text = boxes[1].Text = "Restablecida#9";
            // The reset form writes to the same credential store that the login checks.
            Ui.Button(form, "Guardar").PerformClick();
        });

        Assert.True(AdminCredentialStore.VerifyPassword("Restablecida#9"));
    }

    /// <summary>
    /// The login button's handler, called directly: showing LoginForm starts at the licence gate,
    /// which no licence passes here.
    /// </summary>
    private static void Login(string password)
    {
        using var login = new LoginForm();
        Ui.Find<TextBox>(login, "txtPassword").Text = password;
        // The handler is private and found by name; if it is renamed GetMethod returns null and
        // the null-forgiving call fails here.
        typeof(LoginForm)
            .GetMethod("buttonLogin_Click", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(login, [login, EventArgs.Empty]);
    }
}

/// <summary>
/// Each case adds just enough to pass the rules before it, so the message shows which rule is
/// checked next: blank, length, lowercase, uppercase, digit, special.
/// </summary>
public class PasswordPolicyTests
{
    [Theory]
    [InlineData("   ", "La contraseña no puede estar vacía.")]
    [InlineData("Ab1#", "La contraseña debe tener al menos 8 caracteres.")]
    [InlineData("ABCDEFG1#", "La contraseña debe incluir al menos una letra minúscula.")]
    [InlineData("abcdefg1#", "La contraseña debe incluir al menos una letra mayúscula.")]
    [InlineData("Abcdefgh#", "La contraseña debe incluir al menos un número.")]
    [InlineData("Abcdefg1", "La contraseña debe incluir al menos un carácter especial.")]
    [InlineData("Ñandú 2026", "")]
    public void PasswordPolicyReportsTheFirstRuleBroken(string password, string expectedMessage)
    {
        // IsValid is true exactly when no rule is broken, and then the message is empty.
        Assert.Equal(expectedMessage.Length == 0, PasswordPolicy.IsValid(password, out string message));
        Assert.Equal(expectedMessage, message);
    }
}
