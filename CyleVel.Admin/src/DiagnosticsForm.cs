/*
 * Shows a dialog that runs the SystemDiagnosticsCollector checks and lists each result in a
 * three-column grid, coloring the status by level. All controls are built in the constructor. The
 * first run starts when the form is shown, and Refresh or the Enter key reruns it. currentResults
 * holds the latest run and is shared by the grid fill, the summary line and the clipboard report.
 * If a run fails, the grid and the results are cleared and an error box is shown.
 */
namespace CyleVel.Admin
{
    internal sealed class DiagnosticsForm : Form
    {
        private readonly Label summaryLabel;
        private readonly DataGridView diagnosticsGrid;
        private readonly Button refreshButton;
        private readonly Button copyButton;
        /// <summary>
        /// Starts as an empty array rather than null, so UpdateSummary and CopyReport can always
        /// enumerate it. Each run replaces it as a whole.
        /// </summary>
        private IReadOnlyList<SystemDiagnosticResult> currentResults = Array.Empty<SystemDiagnosticResult>();

        public DiagnosticsForm()
        {
            Text = "Diagnóstico del sistema";
            ClientSize = new Size(860, 560);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.WhiteSmoke;
            Font = new Font("Segoe UI", 9F);

            var titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.RoyalBlue,
                Location = new Point(20, 18),
                Text = "Diagnóstico del sistema"
            };

            var subtitleLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Location = new Point(22, 57),
                Text = "Comprueba los componentes principales sin modificar la configuración ni reiniciar servicios."
            };

            summaryLabel = new Label
            {
                AutoSize = false,
                Font = new Font("Segoe UI", 9.75F, FontStyle.Bold),
                ForeColor = Color.DimGray,
                Location = new Point(22, 89),
                Size = new Size(816, 24),
                Text = "Preparando diagnóstico..."
            };

            // The grid's column order is fixed in CreateDiagnosticsGrid. RefreshDiagnostics and
            // ApplyResultStyle depend on that order.
            diagnosticsGrid = CreateDiagnosticsGrid();

            refreshButton = new Button
            {
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.RoyalBlue,
                Location = new Point(425, 505),
                Size = new Size(130, 36),
                Text = "Actualizar"
            };
            refreshButton.UseVisualStyleBackColor = true;
            refreshButton.Click += (_, _) => RefreshDiagnostics();

            // The button starts disabled and is enabled only after a run returns at least one
            // result.
            copyButton = new Button
            {
                Cursor = Cursors.Hand,
                Enabled = false,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.RoyalBlue,
                Location = new Point(565, 505),
                Size = new Size(130, 36),
                Text = "Copiar informe"
            };
            copyButton.UseVisualStyleBackColor = true;
            copyButton.Click += (_, _) => CopyReport();

            // With DialogResult set to Cancel, clicking this button closes the modal dialog
            // without any handler.
            var closeButton = new Button
            {
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(705, 505),
                Size = new Size(135, 36),
                Text = "Cerrar"
            };
            closeButton.UseVisualStyleBackColor = true;

            // Enter reruns the diagnostics, and Escape closes the dialog through closeButton.
            AcceptButton = refreshButton;
            CancelButton = closeButton;

            Controls.Add(titleLabel);
            Controls.Add(subtitleLabel);
            Controls.Add(summaryLabel);
            Controls.Add(diagnosticsGrid);
            Controls.Add(refreshButton);
            Controls.Add(copyButton);
            Controls.Add(closeButton);

            // The first run waits for Shown so the window is already visible when the checks
            // start. The owner's icon is copied only when an owner exists.
            Shown += (_, _) =>
            {
                if (Owner?.Icon != null)
                {
                    Icon = Owner.Icon;
                }

                RefreshDiagnostics();
            };
        }

        /// <summary>
        /// Builds a read-only grid with full-row selection, where users cannot add, delete or
        /// resize rows. Text wraps in the 42-pixel rows so longer details can fit.
        /// </summary>
        private static DataGridView CreateDiagnosticsGrid()
        {
            var grid = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.Fixed3D,
                ColumnHeadersHeight = 34,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                Location = new Point(20, 122),
                MultiSelect = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                RowTemplate = { Height = 42 },
                ScrollBars = ScrollBars.Vertical,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Size = new Size(820, 365)
            };

            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                BackColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.Black,
                SelectionBackColor = Color.Gainsboro,
                SelectionForeColor = Color.Black
            };

            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.Black,
                SelectionBackColor = Color.AliceBlue,
                SelectionForeColor = Color.Black,
                WrapMode = DataGridViewTriState.True
            };

            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(248, 248, 248)
            };

            // Index 0 is the component, index 1 the status and index 2 the details. Rows.Add fills
            // the cells by position in this order, and ApplyResultStyle colors Cells[1].
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Componente",
                Name = "ComponentColumn",
                Width = 180
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Estado",
                Name = "StatusColumn",
                Width = 100
            });
            // Fill gives this column the width left over, about 540 of the grid's 820 pixels after
            // the two fixed columns, less the border and scrollbar.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                HeaderText = "Detalle",
                Name = "DetailsColumn"
            });

            return grid;
        }

        /// <summary>
        /// SystemDiagnosticsCollector.Run is called directly on the UI thread. The wait cursor and
        /// the disabled buttons cover the whole run, which also blocks repeated clicks.
        /// </summary>
        private void RefreshDiagnostics()
        {
            UseWaitCursor = true;
            refreshButton.Enabled = false;
            copyButton.Enabled = false;
            summaryLabel.ForeColor = Color.DimGray;
            summaryLabel.Text = "Comprobando componentes...";

            try
            {
                currentResults = SystemDiagnosticsCollector.Run();
                diagnosticsGrid.Rows.Clear();

                foreach (var result in currentResults)
                {
                    // Rows.Add returns the index of the new row, so the matching result's level
                    // can style exactly that row.
                    int rowIndex = diagnosticsGrid.Rows.Add(
                        result.Component,
                        result.Status,
                        result.Details);
                    ApplyResultStyle(diagnosticsGrid.Rows[rowIndex], result.Level);
                }

                UpdateSummary();
                // If the run throws, the copy button keeps the disabled state set at the start of
                // this method.
                copyButton.Enabled = currentResults.Count > 0;
            }
            catch (Exception ex)
            {
                // The results are reset together with the grid, so currentResults never describes
                // rows that are no longer shown.
                currentResults = Array.Empty<SystemDiagnosticResult>();
                diagnosticsGrid.Rows.Clear();
                summaryLabel.ForeColor = Color.Firebrick;
                summaryLabel.Text = "No se pudo completar el diagnóstico.";

                MessageBox.Show(
                    this,
                    "No se pudo completar el diagnóstico del sistema.\r\n\r\n" + ex.Message,
                    "CyleVel",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Refresh is re-enabled after both success and failure so the user can retry.
                refreshButton.Enabled = true;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Only the status cell is colored. SelectionForeColor is set too, so the color stays when
        /// the row is selected instead of taking the grid's black selection color. Levels outside
        /// the three named ones show in royal blue.
        /// </summary>
        private static void ApplyResultStyle(DataGridViewRow row, DiagnosticLevel level)
        {
            var color = level switch
            {
                DiagnosticLevel.Success => Color.ForestGreen,
                DiagnosticLevel.Warning => Color.DarkOrange,
                DiagnosticLevel.Error => Color.Firebrick,
                _ => Color.RoyalBlue
            };

            row.Cells[1].Style.ForeColor = color;
            row.Cells[1].Style.SelectionForeColor = color;
        }

        private void UpdateSummary()
        {
            // A result whose level is not one of these three is counted in none of the totals, so
            // the three counts can add up to less than the number of rows.
            int errors = currentResults.Count(result => result.Level == DiagnosticLevel.Error);
            int warnings = currentResults.Count(result => result.Level == DiagnosticLevel.Warning);
            int ok = currentResults.Count(result => result.Level == DiagnosticLevel.Success);

            // Errors take priority over warnings, and warnings over a clean run. For example, 1
            // error, 2 warnings and 5 successes give a red line reading "1 error(es), 2
            // advertencia(s) y 5 comprobación(es) correctas.". With no results at all, the line is
            // green and reports 0 correct checks.
            if (errors > 0)
            {
                summaryLabel.ForeColor = Color.Firebrick;
                summaryLabel.Text = $"{errors} error(es), {warnings} advertencia(s) y {ok} comprobación(es) correctas.";
                return;
            }

            if (warnings > 0)
            {
                summaryLabel.ForeColor = Color.DarkOrange;
                summaryLabel.Text = $"Sin errores · {warnings} advertencia(s) · {ok} comprobación(es) correctas.";
                return;
            }

            summaryLabel.ForeColor = Color.ForestGreen;
            summaryLabel.Text = $"Sin errores ni advertencias · {ok} comprobación(es) correctas.";
        }

        /// <summary>
        /// Builds the report from currentResults, the same set shown in the grid. Any failure while
        /// building or copying the report is reported in an error box instead of being thrown.
        /// </summary>
        private void CopyReport()
        {
            try
            {
                Clipboard.SetText(SystemDiagnosticsCollector.BuildReport(currentResults));
                MessageBox.Show(
                    this,
                    "El informe de diagnóstico se copió al portapapeles.",
                    "CyleVel",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "No se pudo copiar el informe.\r\n\r\n" + ex.Message,
                    "CyleVel",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
