/*
 * Shared WinForms setup. Configure gives a form its title, a Segoe UI 9pt font, a centred start
 * position and DPI scaling. Grid builds a read-only grid that fills its container, selects one
 * full row at a time and has one text column per header. ReadOnlyText builds a filling, read-only
 * text box.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CFBatchImporter.Forms
{
    internal static class FormLayout
    {
        public static void Configure(Form form, string title)
        {
            form.Text = title;
            form.Font = new Font("Segoe UI", 9F);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.AutoScaleMode = AutoScaleMode.Dpi;
        }

        public static DataGridView Grid(string name, params string[] headers)
        {
            var grid = new DataGridView
            {
                Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Columns follow the header order, so callers must pass row values in that same order.
            foreach (string header in headers) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header });
            return grid;
        }

        public static TextBox ReadOnlyText(string name, string text)
        {
            return new TextBox { Name = name, Text = text, ReadOnly = true, Dock = DockStyle.Fill };
        }
    }
}
