/*
 * Main window for batch preparation. The user opens a folder of .zone files, which
 * PreparationSession.Open analyzes on a worker thread, prepares the batch, and then opens the
 * Cloudflare connection dialog. A handoff from that dialog drives BatchExecutionForm. When
 * execution finishes, the session is dropped and the same folder is opened again. The session and
 * analyzing fields hold all state, and Render redraws both grids, the message and each button's
 * enabled state from them after every change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CFBatchImporter.Cloudflare;
using CFBatchImporter.Preparation;

namespace CFBatchImporter.Forms
{
    internal sealed class PreparationForm : Form
    {
        private PreparationSession session;
        /// <summary>
        /// True while PreparationSession.Open runs, so a second open is refused and the stage shows
        /// as Analyzing.
        /// </summary>
        private bool analyzing;
        private readonly Button openButton = Button("OpenFolder", "Apri cartella");
        private readonly Button prepareButton = Button("PrepareBatch", "Prepara batch");
        private readonly Button newButton = Button("NewPreparation", "Nuova preparazione");
        private readonly Button connectButton = Button("OpenConnection", "Connessione Cloudflare");
        private readonly DataGridView zones = FormLayout.Grid("PreparationZones", "File", "Dominio", "Dimensione", "SHA-256", "Analisi", "Stato");
        private readonly DataGridView records = FormLayout.Grid("PreviewRecords", "Nome", "TTL", "Tipo", "Dati");
        private readonly TextBox message = FormLayout.ReadOnlyText("PreparationMessage", "");

        internal PreparationSession Session { get { return session; } }

        public PreparationForm()
        {
            FormLayout.Configure(this, "CFBatchImporter — Preparazione batch");
            ClientSize = new System.Drawing.Size(1100, 760); MinimumSize = new System.Drawing.Size(900, 640);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            buttons.Controls.AddRange(new Control[] { openButton, prepareButton, newButton, connectButton });
            root.Controls.Add(buttons, 0, 0); root.Controls.Add(zones, 0, 1); root.Controls.Add(records, 0, 2);
            message.Multiline = true; message.ScrollBars = ScrollBars.Vertical; root.Controls.Add(message, 0, 3);
            Controls.Add(root);
            openButton.Click += async (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog { Description = "Selezionare la cartella dei file .zone" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) await OpenFolderAsync(dialog.SelectedPath);
            };
            prepareButton.Click += (s, e) => PrepareBatch();
            newButton.Click += (s, e) => NewPreparation();
            connectButton.Click += (s, e) => OpenConnection();
            zones.SelectionChanged += (s, e) => ShowRecords();
            Render();
        }

        internal async Task OpenFolderAsync(string folder)
        {
            // Render also disables the button, but this method is internal and callable directly,
            // so the guard is repeated here.
            if (session != null || analyzing) return;
            analyzing = true; Render();
            // Open runs on the thread pool to keep the window responsive. If it throws, the
            // finally block still clears analyzing, session stays null and the exception reaches
            // the caller.
            try { session = await Task.Run(() => PreparationSession.Open(folder, CancellationToken.None)); }
            finally { analyzing = false; Render(); }
        }

        internal void PrepareBatch()
        {
            if (session == null || !session.CanPrepare) return;
            session.Prepare(); Render();
        }

        internal void NewPreparation()
        {
            // Only drops the reference, which re-enables opening a folder.
            session = null; Render();
        }

        internal void OpenConnection()
        {
            if (session == null || session.Stage != PreparationStage.Prepared) return;
            CloudflareExecutionHandoff handoff;
            // The handoff is read before the connection form is disposed. It is null when the
            // dialog closed without one, and the method then does nothing more.
            using (var connection = new CloudflareConnectionForm(session.StatePath)) { connection.ShowDialog(this); handoff = connection.ExecutionHandoff; }
            if (handoff == null) return;
            // The nested usings dispose the execution form first and then the handoff.
            using (handoff)
            using (var execution = new BatchExecutionForm(handoff.Coordinator, handoff.AccountDisplayName))
            {
                execution.ResultsRequested += path => { using (var results = new ResultViewForm(path)) results.ShowDialog(execution); };
                // The folder is read before the session is cleared, because OpenFolderAsync
                // returns at once while a session exists.
                execution.ExecutionFinished += async () => { string folder = session.Folder; session = null; await OpenFolderAsync(folder); };
                execution.ShowDialog(this);
            }
        }

        private void Render()
        {
            zones.Rows.Clear();
            if (session != null) foreach (var zone in session.Zones) zones.Rows.Add(zone.FileName, zone.Domain, zone.Size, zone.Sha256, zone.Analysis, zone.Status);
            // Clearing the selection means ShowRecords, which needs a selected current row,
            // empties the preview after each redraw.
            zones.ClearSelection(); ShowRecords();
            // Analyzing takes precedence over any session stage.
            PreparationStage stage = analyzing ? PreparationStage.Analyzing : session == null ? PreparationStage.Empty : session.Stage;
            message.Text = "Stato preparazione: " + stage + (session == null ? "" : Environment.NewLine + session.Message);
            openButton.Enabled = session == null && !analyzing;
            prepareButton.Enabled = session != null && session.CanPrepare;
            newButton.Enabled = session != null;
            connectButton.Enabled = session != null && session.Stage == PreparationStage.Prepared;
        }

        private void ShowRecords()
        {
            records.Rows.Clear();
            // The index check keeps a stale grid row from reading past the session's zone list.
            if (session == null || zones.CurrentRow == null || !zones.CurrentRow.Selected || zones.CurrentRow.Index >= session.Zones.Count) return;
            var zone = session.Zones[zones.CurrentRow.Index];
            if (zone.HasPreview) foreach (var record in zone.Records) records.Rows.Add(record.Name, record.Ttl, record.Type, record.Data);
        }

        private static Button Button(string name, string text) { return new Button { Name = name, Text = text, AutoSize = true }; }
    }
}
