/*
 * Shows the nameserver results read from a batch state file in a grid with a summary of counts,
 * and lets the rows be copied as text. The file is read once in the constructor; if reading fails,
 * the exception message replaces the summary and the copy button stays disabled. Clipboard access
 * goes through IResultClipboard, and the public constructor uses WindowsResultClipboard.
 */
using System;
using System.Windows.Forms;
using CFBatchImporter.Execution;
using CFBatchImporter.Results;

namespace CFBatchImporter.Forms
{
    internal sealed class WindowsResultClipboard : IResultClipboard
    {
        /// <summary>
        /// Passes the text straight to the Windows Forms clipboard.
        /// </summary>
        public void SetText(string text) { Clipboard.SetText(text); }
    }

    internal sealed class ResultViewForm : Form
    {
        private readonly IResultClipboard clipboard;
        private readonly NameserverResult result;
        private readonly DataGridView grid = FormLayout.Grid("ResultRows", "Dominio", "Nameserver");
        private readonly TextBox summary = FormLayout.ReadOnlyText("ResultSummary", "");
        private readonly Button copyButton = new Button { Name = "CopyResults", Text = "Copia", AutoSize = true, Enabled = false };

        public ResultViewForm(string statePath) : this(statePath, new WindowsResultClipboard()) { }

        internal ResultViewForm(string statePath, IResultClipboard clipboard)
        {
            this.clipboard = clipboard;
            FormLayout.Configure(this, "CFBatchImporter — Risultati");
            ClientSize = new System.Drawing.Size(800, 560); MinimumSize = new System.Drawing.Size(600, 420);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            summary.Multiline = true; summary.ScrollBars = ScrollBars.Vertical;
            root.Controls.Add(grid, 0, 0); root.Controls.Add(summary, 0, 1); root.Controls.Add(copyButton, 0, 2);
            Controls.Add(root);
            copyButton.Click += (s, e) => CopyResults();
            // If reading fails, result stays null and the constructor returns before filling the
            // grid.
            try { result = NameserverResult.Read(statePath); }
            catch (Exception exception) { summary.Text = exception.Message; return; }
            foreach (var row in result.Rows) grid.Rows.Add(row.Domain, row.DisplayNameservers);
            // The note about NotProcessed zones is added on a new line only when IsTerminal is
            // false.
            summary.Text = "Success: " + result.Success + "    Failed: " + result.Failed + "    NotProcessed: " + result.NotProcessed
                + "    Success non esportabili: " + result.NonExportableSuccess
                + (result.IsTerminal ? "" : Environment.NewLine + "Batch non ancora completo: restano zone NotProcessed da importare.");
            // The copy button is enabled only when at least one row exists.
            copyButton.Enabled = result.Rows.Count > 0;
        }

        internal void CopyResults()
        {
            // Does nothing when the read failed, leaving result null, or when there are no rows;
            // NameserverFormatter.FormatRows decides the copied text.
            if (result != null && result.Rows.Count > 0) clipboard.SetText(NameserverFormatter.FormatRows(result.Rows));
        }
    }
}
