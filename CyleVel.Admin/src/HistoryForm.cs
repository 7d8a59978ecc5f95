/*
 * Shows a filterable print history in a fixed-size window and lets the user export or delete it.
 * On load it sets a 30-day date range, initializes the repository, fills the printer and user
 * lists, and runs a first query. Apply reruns the query. Refresh and delete reload the filter
 * lists first and keep the current selections where they still exist. Each query stores its filter
 * and result in shared fields. Both export buttons read those fields and are enabled only after a
 * successful query that returned at least one record.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace CyleVel.Admin;

public class HistoryForm : Form
{
    /// <summary>
    /// Created with the form, but `Initialize` is called only in the Load handler, before any other
    /// repository call.
    /// </summary>
    private readonly HistoryRepository repository = new();
    /// <summary>
    /// Starts as an empty result, so `UpdateExportButtons` can read `Records.Count` before any
    /// query has run. A failed query resets it to empty.
    /// </summary>
    private HistoryQueryResult currentQueryResult = new();

    /// <summary>
    /// The "all" entries are plain display texts. `GetSelectedPrinter` and `GetSelectedResult`
    /// compare against them ordinally and turn a match into null, which means no filter.
    /// </summary>
    private const string AllPrintersText = "Todas las impresoras";
    private const string AllResultsText = "Todos";
    private const string AllUsersText = "Todos los usuarios";

    /// <summary>
    /// Stays null until a query succeeds and is set back to null when one fails. Exports require it
    /// to be non-null.
    /// </summary>
    private HistoryFilter? currentFilter;

    /// <summary>
    /// These two controls are built here, not in `InitializeComponent`, and are added to
    /// `pnlFilters` in `ConfigureUserFilter`.
    /// </summary>
    private readonly Label lblUser = new();
    private readonly ComboBox cboUser = new();

    private IContainer? components;
    private Panel pnlHeader = null!;
    private Label lblBrand = null!;
    private Label lblTitle = null!;
    private Panel pnlFilters = null!;
    private DateTimePicker dtpFrom = null!;
    private Label lblFrom = null!;
    private DateTimePicker dtpTo = null!;
    private Label lblTo = null!;
    private ComboBox cboPrinter = null!;
    private Label lblPrinter = null!;
    private ComboBox cboResult = null!;
    private Label lblResult = null!;
    private Button btnApply = null!;
    private Button btnRefresh = null!;
    private Panel pnlSummary = null!;
    private TableLayoutPanel tblSummary = null!;
    private Panel pnlJobs = null!;
    private Label lblJobsValue = null!;
    private Label lblJobsTitle = null!;
    private Panel pnlPermitted = null!;
    private Label lblPermittedPagesValue = null!;
    private Label lblPermittedPagesTitle = null!;
    private Panel pnlBlocked = null!;
    private Label lblBlockedValue = null!;
    private Label lblBlockedTitle = null!;
    private Panel pnlUnknown = null!;
    private Label lblUnknownValue = null!;
    private Label lblUnknownTitle = null!;
    private DataGridView dgvHistory = null!;
    private DataGridViewTextBoxColumn colDateTime = null!;
    private DataGridViewTextBoxColumn colUser = null!;
    private DataGridViewTextBoxColumn colPrinter = null!;
    private DataGridViewTextBoxColumn colDocument = null!;
    private DataGridViewTextBoxColumn colPages = null!;
    private DataGridViewTextBoxColumn colResult = null!;
    private DataGridViewTextBoxColumn colReason = null!;
    private Panel pnlBottom = null!;
    private Button btnExportExcel = null!;
    private Button btnExportPdf = null!;
    private Button btnDeleteHistory = null!;
    private Button btnClose = null!;

    public HistoryForm()
    {
        // Must run first, because the designer fields hold null until it assigns them, and both
        // configure methods change properties it sets.
        InitializeComponent();
        AppIconHelper.Apply(this);
        ConfigureDateSelectors();
        ConfigureUserFilter();

        Load += HistoryForm_Load;
        dgvHistory.CellFormatting += DgvHistory_CellFormatting;
    }

    private void ConfigureDateSelectors()
    {
        // Replaces the designer's Short format with a fixed day/month/year display.
        dtpFrom.Format = DateTimePickerFormat.Custom;
        dtpFrom.CustomFormat = "dd/MM/yyyy";

        dtpTo.Format = DateTimePickerFormat.Custom;
        dtpTo.CustomFormat = "dd/MM/yyyy";
    }

    private void ConfigureUserFilter()
    {
        // Overrides the designer positions to make room for the user filter. The printer box moves
        // to x 340 and shrinks from 282 to 220. The user box sits at x 575, and the result box
        // moves to x 780 and narrows from 144 to 108.
        dtpFrom.Location = new Point(20, 40);
        dtpFrom.Size = new Size(145, 25);
        lblFrom.Location = new Point(18, 18);

        dtpTo.Location = new Point(180, 40);
        dtpTo.Size = new Size(145, 25);
        lblTo.Location = new Point(178, 18);

        cboPrinter.Location = new Point(340, 40);
        cboPrinter.Size = new Size(220, 25);
        lblPrinter.Location = new Point(338, 18);

        lblUser.AutoSize = true;
        lblUser.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblUser.ForeColor = SystemColors.ControlDarkDark;
        lblUser.Location = new Point(575, 18);
        lblUser.Text = "Usuario";

        cboUser.DropDownStyle = ComboBoxStyle.DropDownList;
        cboUser.Font = new Font("Segoe UI", 9.75F);
        cboUser.Location = new Point(575, 40);
        cboUser.Size = new Size(190, 25);

        lblResult.Location = new Point(780, 18);
        cboResult.Location = new Point(780, 40);
        cboResult.Size = new Size(108, 25);

        pnlFilters.Controls.Add(lblUser);
        pnlFilters.Controls.Add(cboUser);
        // Brings the late-added controls to the top of the panel's z-order, above the designer
        // controls.
        lblUser.BringToFront();
        cboUser.BringToFront();
    }

    private void HistoryForm_Load(object? sender, EventArgs e)
    {
        // Sets the default range to the 30 days before today, up to today.
        dtpFrom.Value = DateTime.Today.AddDays(-30);
        dtpTo.Value = DateTime.Today;

        // Index 0 is the "all" entry, which maps to a null result filter. The other three texts go
        // to the repository unchanged and are the same strings `DgvHistory_CellFormatting` colors.
        cboResult.Items.AddRange([AllResultsText, "Permitida", "Bloqueada", "Error"]);
        cboResult.SelectedIndex = 0;
        // Runs before any query, so both export buttons start disabled because `currentFilter` is
        // still null.
        UpdateExportButtons();

        // `LoadHistory` catches its own errors, so this handler mainly reports failures from
        // `Initialize` and from loading the filter lists. The form stays open after an error.
        try
        {
            repository.Initialize();
            LoadPrinterFilter();
            LoadUserFilter();
            LoadHistory();
        }
        catch (Exception ex)
        {
            ShowLoadError(ex);
        }
    }

    private void LoadPrinterFilter()
    {
        // The previous printer is reselected only if the reloaded list still contains it.
        // Otherwise the selection falls back to the "all" entry at index 0.
        var previousPrinter = cboPrinter.SelectedItem?.ToString();
        var printerNames = repository.GetPrinterNames();

        // Redraw is suspended while the list is rebuilt and resumed in `finally`, even if adding
        // items throws. Names are fetched before this point, so a failed fetch leaves the list
        // untouched.
        cboPrinter.BeginUpdate();
        try
        {
            cboPrinter.Items.Clear();
            cboPrinter.Items.Add(AllPrintersText);

            foreach (var printerName in printerNames)
            {
                cboPrinter.Items.Add(printerName);
            }

            if (!string.IsNullOrWhiteSpace(previousPrinter)
                && cboPrinter.Items.Contains(previousPrinter))
            {
                cboPrinter.SelectedItem = previousPrinter;
            }
            else
            {
                cboPrinter.SelectedIndex = 0;
            }
        }
        finally
        {
            cboPrinter.EndUpdate();
        }
    }

    private void LoadUserFilter()
    {
        // A null name comes from the "all" item or from having no selection. `string.Equals(null,
        // null)` is true, so the search below then finds the "all" item, whose `UserName` is null.
        var previousUserName = (cboUser.SelectedItem as HistoryUserFilterItem)?.UserName;
        var userNames = repository.GetUserNames();

        cboUser.BeginUpdate();
        try
        {
            cboUser.Items.Clear();
            cboUser.Items.Add(new HistoryUserFilterItem(null, AllUsersText));

            foreach (var userName in userNames)
            {
                // Stores the raw name for filtering and shows the formatted name in the list.
                cboUser.Items.Add(new HistoryUserFilterItem(userName, HistoryUserNameFormatter.ToDisplayName(userName)));
            }

            // Matching ignores case, so a previously selected "Ana" is still found if the reload
            // returns "ANA".
            var previous = cboUser.Items
                .OfType<HistoryUserFilterItem>()
                .FirstOrDefault(item => string.Equals(item.UserName, previousUserName, StringComparison.OrdinalIgnoreCase));

            if (previous is not null)
            {
                cboUser.SelectedItem = previous;
            }
            else
            {
                cboUser.SelectedIndex = 0;
            }
        }
        finally
        {
            cboUser.EndUpdate();
        }
    }

    private void LoadHistory()
    {
        // Compares only the date parts. For example, from 10/05 and to 09/05 shows the warning and
        // returns without querying, so the grid, summary and export state stay as they were.
        if (dtpFrom.Value.Date > dtpTo.Value.Date)
        {
            MessageBox.Show(
                "La fecha desde no puede ser posterior a la fecha hasta.",
                "Historial de impresiones",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Disables the buttons during the query to block re-entry. The `finally` block re-enables
        // Apply and Refresh, and recomputes the export buttons from the outcome.
        UseWaitCursor = true;
        btnApply.Enabled = false;
        btnRefresh.Enabled = false;
        btnExportExcel.Enabled = false;
        btnExportPdf.Enabled = false;

        try
        {
            var selectedUser = GetSelectedUser();
            var selectedPrinter = GetSelectedPrinter();
            var selectedResult = GetSelectedResult();

            var filter = new HistoryFilter
            {
                FromLocalDate = dtpFrom.Value.Date,
                ToLocalDate = dtpTo.Value.Date,
                UserName = selectedUser,
                PrinterName = selectedPrinter,
                Result = selectedResult
            };

            // The filter and result are stored only after `Query` returns, so the exports always
            // use the same filter that produced the result.
            var queryResult = repository.Query(filter);
            currentFilter = filter;
            currentQueryResult = queryResult;

            // Each row is turned into display strings. `DateTime.MinValue` shows as an
            // invalid-date placeholder, and null pages show as "Desconocidas". The grid binds
            // through each column's `DataPropertyName` with `AutoGenerateColumns` off, so these
            // property names must match the designer's.
            var rows = queryResult.Records
                .Select(record => new HistoryGridRow
                {
                    FechaHora = record.LocalDateTime == DateTime.MinValue
                        ? "(fecha inválida)"
                        : record.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss"),
                    Usuario = HistoryUserNameFormatter.ToDisplayName(record.UserName),
                    Impresora = record.PrinterName,
                    Documento = record.DocumentName,
                    Paginas = record.Pages?.ToString() ?? "Desconocidas",
                    Resultado = record.Result,
                    Motivo = record.Reason
                })
                .ToList();

            // Replaces the data source with a new list on every successful query.
            dgvHistory.DataSource = new BindingList<HistoryGridRow>(rows);
            // The summary figures come from the repository result, not from counting the grid
            // rows.
            UpdateSummary(queryResult.Summary);
        }
        catch (Exception ex)
        {
            // On failure the export state is cleared, but the grid and summary keep the rows from
            // the last successful query.
            currentQueryResult = new HistoryQueryResult();
            currentFilter = null;
            ShowLoadError(ex);
        }
        finally
        {
            btnApply.Enabled = true;
            btnRefresh.Enabled = true;
            UpdateExportButtons();
            UseWaitCursor = false;
        }
    }

    private string? GetSelectedUser()
    {
        // Returns null for the "all users" item, which means no user filter.
        return cboUser.SelectedItem is HistoryUserFilterItem item
            ? item.UserName
            : null;
    }

    private string? GetSelectedPrinter()
    {
        var selected = cboPrinter.SelectedItem?.ToString();

        return string.Equals(selected, AllPrintersText, StringComparison.Ordinal)
            ? null
            : selected;
    }

    private string? GetSelectedResult()
    {
        var selected = cboResult.SelectedItem?.ToString();

        return string.Equals(selected, AllResultsText, StringComparison.Ordinal)
            ? null
            : selected;
    }

    private void UpdateSummary(HistorySummary summary)
    {
        lblJobsValue.Text = summary.JobsFound.ToString();
        lblPermittedPagesValue.Text = summary.PermittedPages.ToString();
        lblBlockedValue.Text = summary.BlockedJobs.ToString();
        lblUnknownValue.Text = summary.UnknownPageCountJobs.ToString();
    }

    private void UpdateExportButtons()
    {
        // Example: after a successful query that returned 0 records, the filter is set, but both
        // export buttons stay disabled.
        var canExport = currentFilter is not null && currentQueryResult.Records.Count > 0;
        btnExportExcel.Enabled = canExport;
        btnExportPdf.Enabled = canExport;
    }

    private void btnApply_Click(object? sender, EventArgs e)
    {
        LoadHistory();
    }

    private void btnRefresh_Click(object? sender, EventArgs e)
    {
        try
        {
            LoadPrinterFilter();
            LoadUserFilter();
            LoadHistory();
        }
        catch (Exception ex)
        {
            ShowLoadError(ex);
        }
    }

    private void btnExportExcel_Click(object? sender, EventArgs e)
    {
        // The null-forgiving `currentFilter!` holds because `ExportHistory` checks for null before
        // it calls this action.
        ExportHistory(
            "Libro de Excel (*.xlsx)|*.xlsx",
            "xlsx",
            filePath => HistoryExportService.ExportToExcel(filePath, currentQueryResult, currentFilter!));
    }

    private void btnExportPdf_Click(object? sender, EventArgs e)
    {
        ExportHistory(
            "Documento PDF (*.pdf)|*.pdf",
            "pdf",
            filePath => HistoryExportService.ExportToPdf(filePath, currentQueryResult, currentFilter!));
    }

    /// <summary>
    /// Checks that there is data, asks for a path, runs the export, and offers to open the file. A
    /// cancelled dialog returns before any button state changes.
    /// </summary>
    private void ExportHistory(string filter, string extension, Action<string> exportAction)
    {
        if (currentFilter is null || currentQueryResult.Records.Count == 0)
        {
            MessageBox.Show(
                "No hay registros visibles para exportar.",
                "Historial de impresiones",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The suggested file name is stamped with the local time as yyyyMMdd_HHmmss, so repeated
        // exports suggest different names.
        using var dialog = new SaveFileDialog
        {
            Filter = filter,
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"Historial_CyleVel_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Disables only the export buttons while writing the file. The `finally` block restores
        // them through `UpdateExportButtons` rather than simply enabling them.
        UseWaitCursor = true;
        btnExportExcel.Enabled = false;
        btnExportPdf.Enabled = false;

        try
        {
            exportAction(dialog.FileName);

            var result = MessageBox.Show(
                "El historial fue exportado correctamente.\n\n" +
                dialog.FileName +
                "\n\n¿Querés abrir el archivo ahora?",
                "Historial de impresiones",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1);

            if (result == DialogResult.Yes)
            {
                // A separate try keeps a failure to open the file apart from a failed export, so
                // the user learns the file was still saved.
                try
                {
                    var openWithInfo = new ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    };

                    // `UseShellExecute` makes Windows open the file with its associated
                    // application.
                    Process.Start(openWithInfo);
                }
                catch (Exception openException)
                {
                    MessageBox.Show(
                        "El archivo fue guardado correctamente, pero Windows no pudo abrirlo.\n\n" +
                        openException.Message,
                        "Historial de impresiones",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo exportar el historial.\n\n" +
                ex.Message,
                "Historial de impresiones",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            UpdateExportButtons();
            UseWaitCursor = false;
        }
    }

    private void btnDeleteHistory_Click(object? sender, EventArgs e)
    {
        // The whole history is deleted only when the confirmation dialog returns OK.
        using var confirmationForm = new DeleteHistoryConfirmationForm();
        if (confirmationForm.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // After `DeleteAll` returns its count, the filter lists and grid are reloaded. Earlier
            // selections are kept only if the repository still returns those names.
            var deletedRecords = repository.DeleteAll();

            LoadPrinterFilter();
            LoadUserFilter();
            LoadHistory();

            MessageBox.Show(
                "El historial fue eliminado correctamente.\n\n" +
                $"Registros eliminados: {deletedRecords}.",
                "Historial de impresiones",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo eliminar el historial de impresiones.\n\n" + ex.Message,
                "Historial de impresiones",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void btnClose_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private void DgvHistory_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // A negative index means the cell is not in a data column. The name check works because
        // `nameof(colResult)` yields "colResult", the `Name` the designer gives that column.
        if (e.ColumnIndex < 0 || dgvHistory.Columns[e.ColumnIndex].Name != nameof(colResult))
        {
            return;
        }

        var result = e.Value?.ToString();

        // Case is ignored when matching. Any other value keeps the default color. The three colors
        // match the summary labels.
        if (string.Equals(result, "Permitida", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle!.ForeColor = Color.ForestGreen;
        }
        else if (string.Equals(result, "Bloqueada", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle!.ForeColor = Color.Firebrick;
        }
        else if (string.Equals(result, "Error", StringComparison.OrdinalIgnoreCase))
        {
            e.CellStyle!.ForeColor = Color.DarkOrange;
        }
    }

    private void ShowLoadError(Exception ex)
    {
        MessageBox.Show(
            "No se pudo cargar el historial de impresiones.\n\n" +
            ex.Message,
            "Historial de impresiones",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    /// <summary>
    /// Disposes the `components` container when present, then lets the base form dispose its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the designer layout. `ConfigureDateSelectors` and `ConfigureUserFilter` later change
    /// some formats, positions and sizes, so the values here are not final. Layout is suspended
    /// while properties are set and resumed at the end.
    /// </summary>
    private void InitializeComponent()
    {
        pnlHeader = new Panel();
        lblBrand = new Label();
        lblTitle = new Label();
        pnlFilters = new Panel();
        btnRefresh = new Button();
        btnApply = new Button();
        cboResult = new ComboBox();
        lblResult = new Label();
        cboPrinter = new ComboBox();
        lblPrinter = new Label();
        dtpTo = new DateTimePicker();
        lblTo = new Label();
        dtpFrom = new DateTimePicker();
        lblFrom = new Label();
        pnlSummary = new Panel();
        tblSummary = new TableLayoutPanel();
        pnlJobs = new Panel();
        lblJobsValue = new Label();
        lblJobsTitle = new Label();
        pnlPermitted = new Panel();
        lblPermittedPagesValue = new Label();
        lblPermittedPagesTitle = new Label();
        pnlBlocked = new Panel();
        lblBlockedValue = new Label();
        lblBlockedTitle = new Label();
        pnlUnknown = new Panel();
        lblUnknownValue = new Label();
        lblUnknownTitle = new Label();
        dgvHistory = new DataGridView();
        colDateTime = new DataGridViewTextBoxColumn();
        colUser = new DataGridViewTextBoxColumn();
        colPrinter = new DataGridViewTextBoxColumn();
        colDocument = new DataGridViewTextBoxColumn();
        colPages = new DataGridViewTextBoxColumn();
        colResult = new DataGridViewTextBoxColumn();
        colReason = new DataGridViewTextBoxColumn();
        pnlBottom = new Panel();
        btnExportExcel = new Button();
        btnExportPdf = new Button();
        btnDeleteHistory = new Button();
        btnClose = new Button();
        pnlHeader.SuspendLayout();
        pnlFilters.SuspendLayout();
        pnlSummary.SuspendLayout();
        tblSummary.SuspendLayout();
        pnlJobs.SuspendLayout();
        pnlPermitted.SuspendLayout();
        pnlBlocked.SuspendLayout();
        pnlUnknown.SuspendLayout();
        ((ISupportInitialize)dgvHistory).BeginInit();
        pnlBottom.SuspendLayout();
        SuspendLayout();
        // 
        // pnlHeader
        // 
        pnlHeader.BackColor = Color.White;
        pnlHeader.Controls.Add(lblBrand);
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Location = new Point(0, 0);
        pnlHeader.Name = "pnlHeader";
        pnlHeader.Size = new Size(1184, 78);
        pnlHeader.TabIndex = 0;
        // 
        // lblBrand
        // 
        lblBrand.AutoSize = true;
        lblBrand.Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold);
        lblBrand.ForeColor = Color.FromArgb(192, 0, 0);
        lblBrand.Location = new Point(19, 49);
        lblBrand.Name = "lblBrand";
        lblBrand.Size = new Size(112, 17);
        lblBrand.TabIndex = 1;
        lblBrand.Text = "";
        // 
        // lblTitle
        // 
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        lblTitle.ForeColor = Color.RoyalBlue;
        lblTitle.Location = new Point(16, 14);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(282, 32);
        lblTitle.TabIndex = 0;
        lblTitle.Text = "Historial de impresiones";
        // 
        // pnlFilters
        // 
        pnlFilters.BackColor = Color.WhiteSmoke;
        pnlFilters.Controls.Add(btnRefresh);
        pnlFilters.Controls.Add(btnApply);
        pnlFilters.Controls.Add(cboResult);
        pnlFilters.Controls.Add(lblResult);
        pnlFilters.Controls.Add(cboPrinter);
        pnlFilters.Controls.Add(lblPrinter);
        pnlFilters.Controls.Add(dtpTo);
        pnlFilters.Controls.Add(lblTo);
        pnlFilters.Controls.Add(dtpFrom);
        pnlFilters.Controls.Add(lblFrom);
        pnlFilters.Dock = DockStyle.Top;
        pnlFilters.Location = new Point(0, 78);
        pnlFilters.Name = "pnlFilters";
        pnlFilters.Padding = new Padding(16, 10, 16, 10);
        pnlFilters.Size = new Size(1184, 92);
        pnlFilters.TabIndex = 1;
        // 
        // btnRefresh
        // 
        btnRefresh.Cursor = Cursors.Hand;
        btnRefresh.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        btnRefresh.ForeColor = Color.RoyalBlue;
        btnRefresh.Location = new Point(1041, 35);
        btnRefresh.Name = "btnRefresh";
        btnRefresh.Size = new Size(122, 35);
        btnRefresh.TabIndex = 9;
        btnRefresh.Text = "Actualizar";
        btnRefresh.UseVisualStyleBackColor = true;
        btnRefresh.Click += btnRefresh_Click;
        // 
        // btnApply
        // 
        btnApply.BackColor = Color.RoyalBlue;
        btnApply.Cursor = Cursors.Hand;
        btnApply.FlatAppearance.BorderSize = 0;
        btnApply.FlatStyle = FlatStyle.Flat;
        btnApply.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        btnApply.ForeColor = Color.White;
        btnApply.Location = new Point(904, 35);
        btnApply.Name = "btnApply";
        btnApply.Size = new Size(122, 35);
        btnApply.TabIndex = 8;
        btnApply.Text = "Aplicar filtros";
        btnApply.UseVisualStyleBackColor = false;
        btnApply.Click += btnApply_Click;
        // 
        // cboResult
        // 
        cboResult.DropDownStyle = ComboBoxStyle.DropDownList;
        cboResult.Font = new Font("Segoe UI", 9.75F);
        cboResult.FormattingEnabled = true;
        cboResult.Location = new Point(742, 40);
        cboResult.Name = "cboResult";
        cboResult.Size = new Size(144, 25);
        cboResult.TabIndex = 7;
        // 
        // lblResult
        // 
        lblResult.AutoSize = true;
        lblResult.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblResult.ForeColor = SystemColors.ControlDarkDark;
        lblResult.Location = new Point(740, 18);
        lblResult.Name = "lblResult";
        lblResult.Size = new Size(61, 15);
        lblResult.TabIndex = 6;
        lblResult.Text = "Resultado";
        // 
        // cboPrinter
        // 
        cboPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPrinter.Font = new Font("Segoe UI", 9.75F);
        cboPrinter.FormattingEnabled = true;
        cboPrinter.Location = new Point(441, 40);
        cboPrinter.Name = "cboPrinter";
        cboPrinter.Size = new Size(282, 25);
        cboPrinter.TabIndex = 5;
        // 
        // lblPrinter
        // 
        lblPrinter.AutoSize = true;
        lblPrinter.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblPrinter.ForeColor = SystemColors.ControlDarkDark;
        lblPrinter.Location = new Point(439, 18);
        lblPrinter.Name = "lblPrinter";
        lblPrinter.Size = new Size(62, 15);
        lblPrinter.TabIndex = 4;
        lblPrinter.Text = "Impresora";
        // 
        // dtpTo
        // 
        dtpTo.Font = new Font("Segoe UI", 9.75F);
        dtpTo.Format = DateTimePickerFormat.Short;
        dtpTo.Location = new Point(232, 40);
        dtpTo.Name = "dtpTo";
        dtpTo.Size = new Size(185, 25);
        dtpTo.TabIndex = 3;
        // 
        // lblTo
        // 
        lblTo.AutoSize = true;
        lblTo.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblTo.ForeColor = SystemColors.ControlDarkDark;
        lblTo.Location = new Point(230, 18);
        lblTo.Name = "lblTo";
        lblTo.Size = new Size(77, 15);
        lblTo.TabIndex = 2;
        lblTo.Text = "Fecha hasta";
        // 
        // dtpFrom
        // 
        dtpFrom.Font = new Font("Segoe UI", 9.75F);
        dtpFrom.Format = DateTimePickerFormat.Short;
        dtpFrom.Location = new Point(20, 40);
        dtpFrom.Name = "dtpFrom";
        dtpFrom.Size = new Size(185, 25);
        dtpFrom.TabIndex = 1;
        // 
        // lblFrom
        // 
        lblFrom.AutoSize = true;
        lblFrom.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblFrom.ForeColor = SystemColors.ControlDarkDark;
        lblFrom.Location = new Point(18, 18);
        lblFrom.Name = "lblFrom";
        lblFrom.Size = new Size(77, 15);
        lblFrom.TabIndex = 0;
        lblFrom.Text = "Fecha desde";
        // 
        // pnlSummary
        // 
        pnlSummary.BackColor = Color.White;
        pnlSummary.Controls.Add(tblSummary);
        pnlSummary.Dock = DockStyle.Top;
        pnlSummary.Location = new Point(0, 170);
        pnlSummary.Name = "pnlSummary";
        pnlSummary.Padding = new Padding(10, 8, 10, 8);
        pnlSummary.Size = new Size(1184, 103);
        pnlSummary.TabIndex = 2;
        // 
        // tblSummary
        // 
        tblSummary.ColumnCount = 4;
        tblSummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        tblSummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        tblSummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        tblSummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        tblSummary.Controls.Add(pnlJobs, 0, 0);
        tblSummary.Controls.Add(pnlPermitted, 1, 0);
        tblSummary.Controls.Add(pnlBlocked, 2, 0);
        tblSummary.Controls.Add(pnlUnknown, 3, 0);
        tblSummary.Dock = DockStyle.Fill;
        tblSummary.Location = new Point(10, 8);
        tblSummary.Name = "tblSummary";
        tblSummary.RowCount = 1;
        tblSummary.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tblSummary.Size = new Size(1164, 87);
        tblSummary.TabIndex = 0;
        // 
        // pnlJobs
        // 
        pnlJobs.BackColor = Color.WhiteSmoke;
        pnlJobs.Controls.Add(lblJobsValue);
        pnlJobs.Controls.Add(lblJobsTitle);
        pnlJobs.Dock = DockStyle.Fill;
        pnlJobs.Location = new Point(6, 3);
        pnlJobs.Margin = new Padding(6, 3, 6, 3);
        pnlJobs.Name = "pnlJobs";
        pnlJobs.Size = new Size(279, 81);
        pnlJobs.TabIndex = 0;
        // 
        // lblJobsValue
        // 
        lblJobsValue.AutoSize = true;
        lblJobsValue.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
        lblJobsValue.ForeColor = Color.RoyalBlue;
        lblJobsValue.Location = new Point(14, 28);
        lblJobsValue.Name = "lblJobsValue";
        lblJobsValue.Size = new Size(35, 41);
        lblJobsValue.TabIndex = 1;
        lblJobsValue.Text = "0";
        // 
        // lblJobsTitle
        // 
        lblJobsTitle.AutoSize = true;
        lblJobsTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblJobsTitle.ForeColor = SystemColors.ControlDarkDark;
        lblJobsTitle.Location = new Point(15, 10);
        lblJobsTitle.Name = "lblJobsTitle";
        lblJobsTitle.Size = new Size(129, 15);
        lblJobsTitle.TabIndex = 0;
        lblJobsTitle.Text = "Trabajos encontrados";
        // 
        // pnlPermitted
        // 
        pnlPermitted.BackColor = Color.WhiteSmoke;
        pnlPermitted.Controls.Add(lblPermittedPagesValue);
        pnlPermitted.Controls.Add(lblPermittedPagesTitle);
        pnlPermitted.Dock = DockStyle.Fill;
        pnlPermitted.Location = new Point(297, 3);
        pnlPermitted.Margin = new Padding(6, 3, 6, 3);
        pnlPermitted.Name = "pnlPermitted";
        pnlPermitted.Size = new Size(279, 81);
        pnlPermitted.TabIndex = 1;
        // 
        // lblPermittedPagesValue
        // 
        lblPermittedPagesValue.AutoSize = true;
        lblPermittedPagesValue.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
        lblPermittedPagesValue.ForeColor = Color.ForestGreen;
        lblPermittedPagesValue.Location = new Point(14, 28);
        lblPermittedPagesValue.Name = "lblPermittedPagesValue";
        lblPermittedPagesValue.Size = new Size(35, 41);
        lblPermittedPagesValue.TabIndex = 1;
        lblPermittedPagesValue.Text = "0";
        // 
        // lblPermittedPagesTitle
        // 
        lblPermittedPagesTitle.AutoSize = true;
        lblPermittedPagesTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblPermittedPagesTitle.ForeColor = SystemColors.ControlDarkDark;
        lblPermittedPagesTitle.Location = new Point(15, 10);
        lblPermittedPagesTitle.Name = "lblPermittedPagesTitle";
        lblPermittedPagesTitle.Size = new Size(111, 15);
        lblPermittedPagesTitle.TabIndex = 0;
        lblPermittedPagesTitle.Text = "Páginas permitidas";
        // 
        // pnlBlocked
        // 
        pnlBlocked.BackColor = Color.WhiteSmoke;
        pnlBlocked.Controls.Add(lblBlockedValue);
        pnlBlocked.Controls.Add(lblBlockedTitle);
        pnlBlocked.Dock = DockStyle.Fill;
        pnlBlocked.Location = new Point(588, 3);
        pnlBlocked.Margin = new Padding(6, 3, 6, 3);
        pnlBlocked.Name = "pnlBlocked";
        pnlBlocked.Size = new Size(279, 81);
        pnlBlocked.TabIndex = 2;
        // 
        // lblBlockedValue
        // 
        lblBlockedValue.AutoSize = true;
        lblBlockedValue.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
        lblBlockedValue.ForeColor = Color.Firebrick;
        lblBlockedValue.Location = new Point(14, 28);
        lblBlockedValue.Name = "lblBlockedValue";
        lblBlockedValue.Size = new Size(35, 41);
        lblBlockedValue.TabIndex = 1;
        lblBlockedValue.Text = "0";
        // 
        // lblBlockedTitle
        // 
        lblBlockedTitle.AutoSize = true;
        lblBlockedTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblBlockedTitle.ForeColor = SystemColors.ControlDarkDark;
        lblBlockedTitle.Location = new Point(15, 10);
        lblBlockedTitle.Name = "lblBlockedTitle";
        lblBlockedTitle.Size = new Size(111, 15);
        lblBlockedTitle.TabIndex = 0;
        lblBlockedTitle.Text = "Trabajos bloqueados";
        // 
        // pnlUnknown
        // 
        pnlUnknown.BackColor = Color.WhiteSmoke;
        pnlUnknown.Controls.Add(lblUnknownValue);
        pnlUnknown.Controls.Add(lblUnknownTitle);
        pnlUnknown.Dock = DockStyle.Fill;
        pnlUnknown.Location = new Point(879, 3);
        pnlUnknown.Margin = new Padding(6, 3, 6, 3);
        pnlUnknown.Name = "pnlUnknown";
        pnlUnknown.Size = new Size(279, 81);
        pnlUnknown.TabIndex = 3;
        // 
        // lblUnknownValue
        // 
        lblUnknownValue.AutoSize = true;
        lblUnknownValue.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
        lblUnknownValue.ForeColor = Color.DarkOrange;
        lblUnknownValue.Location = new Point(14, 28);
        lblUnknownValue.Name = "lblUnknownValue";
        lblUnknownValue.Size = new Size(35, 41);
        lblUnknownValue.TabIndex = 1;
        lblUnknownValue.Text = "0";
        // 
        // lblUnknownTitle
        // 
        lblUnknownTitle.AutoSize = true;
        lblUnknownTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblUnknownTitle.ForeColor = SystemColors.ControlDarkDark;
        lblUnknownTitle.Location = new Point(15, 10);
        lblUnknownTitle.Name = "lblUnknownTitle";
        lblUnknownTitle.Size = new Size(182, 15);
        lblUnknownTitle.TabIndex = 0;
        lblUnknownTitle.Text = "Trabajos con páginas desconocidas";
        // 
        // dgvHistory
        // 
        dgvHistory.AllowUserToAddRows = false;
        dgvHistory.AllowUserToDeleteRows = false;
        dgvHistory.AllowUserToResizeRows = false;
        dgvHistory.AutoGenerateColumns = false;
        dgvHistory.BackgroundColor = Color.White;
        dgvHistory.BorderStyle = BorderStyle.None;
        dgvHistory.ColumnHeadersHeight = 36;
        dgvHistory.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvHistory.Columns.AddRange(new DataGridViewColumn[] { colDateTime, colUser, colPrinter, colDocument, colPages, colResult, colReason });
        dgvHistory.Dock = DockStyle.Fill;
        dgvHistory.Location = new Point(0, 273);
        dgvHistory.MultiSelect = false;
        dgvHistory.Name = "dgvHistory";
        dgvHistory.ReadOnly = true;
        dgvHistory.RowHeadersVisible = false;
        dgvHistory.RowTemplate.Height = 30;
        dgvHistory.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvHistory.Size = new Size(1184, 318);
        dgvHistory.TabIndex = 3;
        // 
        // colDateTime
        // 
        colDateTime.DataPropertyName = "FechaHora";
        colDateTime.HeaderText = "Fecha y hora";
        colDateTime.Name = "colDateTime";
        colDateTime.ReadOnly = true;
        colDateTime.Width = 145;
        // 
        // colUser
        // 
        colUser.DataPropertyName = "Usuario";
        colUser.HeaderText = "Usuario";
        colUser.Name = "colUser";
        colUser.ReadOnly = true;
        colUser.Width = 130;
        // 
        // colPrinter
        // 
        colPrinter.DataPropertyName = "Impresora";
        colPrinter.HeaderText = "Impresora";
        colPrinter.Name = "colPrinter";
        colPrinter.ReadOnly = true;
        colPrinter.Width = 180;
        // 
        // colDocument
        // 
        colDocument.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        colDocument.DataPropertyName = "Documento";
        colDocument.FillWeight = 115F;
        colDocument.HeaderText = "Documento";
        colDocument.MinimumWidth = 160;
        colDocument.Name = "colDocument";
        colDocument.ReadOnly = true;
        // 
        // colPages
        // 
        colPages.DataPropertyName = "Paginas";
        colPages.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        colPages.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        colPages.HeaderText = "Páginas";
        colPages.Name = "colPages";
        colPages.ReadOnly = true;
        colPages.Width = 90;
        // 
        // colResult
        // 
        colResult.DataPropertyName = "Resultado";
        colResult.HeaderText = "Resultado";
        colResult.Name = "colResult";
        colResult.ReadOnly = true;
        colResult.Width = 95;
        // 
        // colReason
        // 
        colReason.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        colReason.DataPropertyName = "Motivo";
        colReason.FillWeight = 140F;
        colReason.HeaderText = "Motivo";
        colReason.MinimumWidth = 200;
        colReason.Name = "colReason";
        colReason.ReadOnly = true;
        // 
        // pnlBottom
        // 
        pnlBottom.BackColor = Color.WhiteSmoke;
        pnlBottom.Controls.Add(btnExportExcel);
        pnlBottom.Controls.Add(btnExportPdf);
        pnlBottom.Controls.Add(btnDeleteHistory);
        pnlBottom.Controls.Add(btnClose);
        pnlBottom.Dock = DockStyle.Bottom;
        pnlBottom.Location = new Point(0, 591);
        pnlBottom.Name = "pnlBottom";
        pnlBottom.Size = new Size(1184, 59);
        pnlBottom.TabIndex = 4;
        // 
        // btnExportExcel
        // 
        btnExportExcel.Cursor = Cursors.Hand;
        btnExportExcel.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        btnExportExcel.ForeColor = Color.ForestGreen;
        btnExportExcel.Location = new Point(527, 12);
        btnExportExcel.Name = "btnExportExcel";
        btnExportExcel.Size = new Size(130, 35);
        btnExportExcel.TabIndex = 1;
        btnExportExcel.Text = "Exportar Excel";
        btnExportExcel.UseVisualStyleBackColor = true;
        btnExportExcel.Click += btnExportExcel_Click;
        // 
        // btnExportPdf
        // 
        btnExportPdf.Cursor = Cursors.Hand;
        btnExportPdf.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        btnExportPdf.ForeColor = Color.Firebrick;
        btnExportPdf.Location = new Point(665, 12);
        btnExportPdf.Name = "btnExportPdf";
        btnExportPdf.Size = new Size(130, 35);
        btnExportPdf.TabIndex = 2;
        btnExportPdf.Text = "Exportar PDF";
        btnExportPdf.UseVisualStyleBackColor = true;
        btnExportPdf.Click += btnExportPdf_Click;
        // 
        // btnDeleteHistory
        // 
        btnDeleteHistory.Cursor = Cursors.Hand;
        btnDeleteHistory.FlatAppearance.BorderColor = Color.Firebrick;
        btnDeleteHistory.FlatStyle = FlatStyle.Flat;
        btnDeleteHistory.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        btnDeleteHistory.ForeColor = Color.Firebrick;
        btnDeleteHistory.Location = new Point(803, 12);
        btnDeleteHistory.Name = "btnDeleteHistory";
        btnDeleteHistory.Size = new Size(181, 35);
        btnDeleteHistory.TabIndex = 3;
        btnDeleteHistory.Text = "Eliminar historial";
        btnDeleteHistory.UseVisualStyleBackColor = true;
        btnDeleteHistory.Click += btnDeleteHistory_Click;
        // 
        // btnClose
        // 
        btnClose.Cursor = Cursors.Hand;
        btnClose.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        btnClose.ForeColor = Color.RoyalBlue;
        btnClose.Location = new Point(992, 12);
        btnClose.Name = "btnClose";
        btnClose.Size = new Size(171, 35);
        btnClose.TabIndex = 4;
        btnClose.Text = "Cerrar";
        btnClose.UseVisualStyleBackColor = true;
        btnClose.Click += btnClose_Click;
        // 
        // HistoryForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1184, 650);
        Controls.Add(dgvHistory);
        Controls.Add(pnlBottom);
        Controls.Add(pnlSummary);
        Controls.Add(pnlFilters);
        Controls.Add(pnlHeader);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "HistoryForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Historial de impresiones - CyleVel";
        pnlHeader.ResumeLayout(false);
        pnlHeader.PerformLayout();
        pnlFilters.ResumeLayout(false);
        pnlFilters.PerformLayout();
        pnlSummary.ResumeLayout(false);
        tblSummary.ResumeLayout(false);
        pnlJobs.ResumeLayout(false);
        pnlJobs.PerformLayout();
        pnlPermitted.ResumeLayout(false);
        pnlPermitted.PerformLayout();
        pnlBlocked.ResumeLayout(false);
        pnlBlocked.PerformLayout();
        pnlUnknown.ResumeLayout(false);
        pnlUnknown.PerformLayout();
        ((ISupportInitialize)dgvHistory).EndInit();
        pnlBottom.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// A user list entry. `ToString` returns `DisplayName`, which is the text the ComboBox shows.
    /// `UserName` is null only for the "all users" entry.
    /// </summary>
    private sealed class HistoryUserFilterItem
    {
        public HistoryUserFilterItem(string? userName, string displayName)
        {
            UserName = userName;
            DisplayName = displayName;
        }

        public string? UserName { get; }

        private string DisplayName { get; }

        public override string ToString() => DisplayName;
    }
}
