/*
 * Shows the run of a prepared zone-import plan and lets the operator start and stop it.
 * ExecutionViewState keeps one Row per planned zone, built from the coordinator's plan, and folds
 * each ExecutionProgress snapshot into the matching row. The form renders that state into a grid,
 * counters, a progress bar and status text. Progress events are raised while RunAsync runs on the
 * thread pool, so OnProgress queues them under a lock and posts one DrainNotifications call to the
 * UI thread, which applies and renders them in order. The closed flag, set in Dispose, keeps
 * queued and late notifications away from disposed controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CFBatchImporter.Execution;
using CFBatchImporter.Results;

namespace CFBatchImporter.Forms
{
    /// <summary>
    /// Holds the per-zone display rows and the latest progress snapshot. The Success, Failed and
    /// SkippedPresent counters are recounted from the rows on every read, so they always match what
    /// Apply has written.
    /// </summary>
    internal sealed class ExecutionViewState
    {
        /// <summary>
        /// Row text is written only by Apply. Result holds the plain strings that the counters
        /// below compare against, so those literals must stay identical in both places.
        /// </summary>
        public sealed class Row { public string FileName { get; internal set; } public string Domain { get; internal set; } public string Phase { get; internal set; } = "In attesa"; public string Result { get; internal set; } = ""; public string Detail { get; internal set; } = "Non ancora avviata."; }
        public ReadOnlyCollection<Row> Rows { get; }
        public ExecutionProgress Progress { get; private set; }
        public int Success { get { return Rows.Count(r=>r.Result=="Success"); } }
        public int Failed { get { return Rows.Count(r=>r.Result=="Failed"); } }
        public int SkippedPresent { get { return Rows.Count(r=>r.Result=="SkippedPresent"); } }
        /// <summary>
        /// Finished comes from the coordinator's FinishedCount rather than from the rows. It is
        /// zero while no progress is stored, and in that case Remaining equals the row count.
        /// </summary>
        public int Finished { get { return Progress == null ? 0 : Progress.FinishedCount; } }
        public int Remaining { get { return Rows.Count - Finished; } }

        public ExecutionViewState(IEnumerable<CFBatchImporter.State.ZoneState> plan)
        {
            // Rows are matched later by FileName. If two plan entries share a FileName, Apply only
            // ever updates the first of them.
            Rows = plan.Select(z => new Row { FileName = z.FileName, Domain = z.Domain }).ToList().AsReadOnly();
        }
        /// <summary>
        /// Stores the snapshot even when it names no planned file, so counters and status still
        /// refresh. The checks then run in priority order: a persistence failure overrides the
        /// stage, then the terminal stages set Result, and only a non-terminal stage under a
        /// Stopped or Rejected run marks the row as not executed.
        /// </summary>
        public void Apply(ExecutionProgress progress)
        {
            Progress = progress;
            var row = Rows.FirstOrDefault(r=>r.FileName==progress.FileName);
            if (row == null) return;
            row.Phase = PhaseText(progress.Stage);
            // Detail is cleared for intermediate stages so the grid does not keep text from an
            // earlier phase of the same zone.
            row.Detail = "";
            if (progress.RunState == ExecutionRunState.PersistenceFailed) { row.Phase="Errore salvataggio"; row.Result="Esito non salvato"; row.Detail=progress.Message; return; }
            if (progress.Stage == ZoneExecutionStage.Success) { row.Result="Success"; row.Detail="Importazione confermata e stato salvato."; return; }
            // A structured failure shows its message, falling back to the progress message when
            // that message is null, followed by certainty and scope. For example, message X with
            // certainty C and scope S gives "X (C, S)".
            if (progress.Stage == ZoneExecutionStage.Failed) { row.Result="Failed"; row.Detail = progress.Failure == null ? progress.Message : (progress.Failure.Message ?? progress.Message) + " (" + progress.Failure.Certainty + ", " + progress.Failure.Scope + ")"; return; }
            if (progress.Stage == ZoneExecutionStage.SkippedPresent) { row.Result="SkippedPresent"; row.Detail="Zona già presente su Cloudflare al controllo immediatamente precedente alla creazione. JSON invariato."; return; }
            if (progress.RunState == ExecutionRunState.Stopped || progress.RunState == ExecutionRunState.Rejected) { row.Phase="Interrotta"; row.Result="Non eseguita"; row.Detail=progress.Message; }
        }
        /// <summary>
        /// Maps a stage to the label used in the Fase column and in the current-operation text. Any
        /// stage not listed here reads as waiting.
        /// </summary>
        public static string PhaseText(ZoneExecutionStage stage)
        {
            switch(stage)
            {
                case ZoneExecutionStage.Checking: return "Verifica esistenza";
                case ZoneExecutionStage.Creating: return "Creazione zona";
                case ZoneExecutionStage.WaitingForImportSlot: return "Attesa disponibilità import";
                case ZoneExecutionStage.Importing: return "Importazione file BIND";
                case ZoneExecutionStage.Persisting: return "Salvataggio stato";
                case ZoneExecutionStage.Success: return "Completata";
                case ZoneExecutionStage.Failed: return "Errore";
                case ZoneExecutionStage.SkippedPresent: return "Già presente";
                default: return "In attesa";
            }
        }
    }

    /// <summary>
    /// Owns the confirmation, the start and stop buttons and the rendering for one batch run. A
    /// form can launch the batch at most once, because started is never reset.
    /// </summary>
    internal sealed class BatchExecutionForm : Form
    {
        /// <summary>
        /// ResultsRequested carries the batch state path. It is raised by the results button, and
        /// also automatically once a run completes.
        /// </summary>
        internal event Action<string> ResultsRequested;
        internal event Action ExecutionFinished;
        internal ExecutionViewState ViewState { get; }
        internal string ConfirmationText { get; }
        /// <summary>
        /// Null until the operator confirms the start.
        /// </summary>
        internal Task<ExecutionProgress> ExecutionTask { get; private set; }
        public string BatchStatePath { get { return coordinator.BatchStatePath; } }
        readonly BatchExecutionCoordinator coordinator;
        readonly ExecutionAuthorization authorization;
        /// <summary>
        /// The public constructor supplies a Yes/No message box whose default button is No, so
        /// pressing Enter does not start the batch.
        /// </summary>
        readonly Func<IWin32Window,string,bool> confirmStart;
        readonly Button start = new Button{Name="StartExecution",Text="&Avvia importazione",AutoSize=true};
        readonly Button stop = new Button{Name="StopExecution",Text="&Stop",AutoSize=true,Enabled=false};
        readonly Button results = new Button{Name="ViewResults",Text="Visualizza risultati",AutoSize=true,Enabled=false};
        readonly DataGridView grid = FormLayout.Grid("ExecutionZones","Dominio","Fase","Esito","Dettaglio");
        readonly Label counters=new Label{Name="ExecutionCounters",AutoSize=true,Dock=DockStyle.Fill}, progressText=new Label{Name="ExecutionProgress",AutoSize=true,Dock=DockStyle.Fill}, current=new Label{Name="CurrentOperation",AutoSize=true,Dock=DockStyle.Fill};
        readonly ProgressBar progressBar = new ProgressBar{Name="ExecutionProgressBar",Dock=DockStyle.Fill};
        readonly TextBox status = FormLayout.ReadOnlyText("ExecutionStatus","Piano pronto. Nessuna zona avviata."), detail = FormLayout.ReadOnlyText("ExecutionDetail","Selezionare una riga per leggere il dettaglio.");
        /// <summary>
        /// The lock guards the queue, notificationPending and the closed checks shared by
        /// OnProgress, DrainNotifications and Dispose. notificationPending ensures at most one
        /// drain is posted at a time.
        /// </summary>
        readonly object notificationsLock = new object();
        readonly Queue<ExecutionProgress> notifications = new Queue<ExecutionProgress>();
        bool notificationPending;
        /// <summary>
        /// closed is set on dispose, started once a run is launched, active while the run task is
        /// pending, stopSent after a stop is forwarded, and confirming while the confirmation
        /// dialog is open.
        /// </summary>
        bool closed;
        bool started;
        bool active;
        bool stopSent;
        bool confirming;

        public BatchExecutionForm(BatchExecutionCoordinator coordinator, string accountDisplayName)
            : this(coordinator, accountDisplayName, (owner, text) => MessageBox.Show(owner, text, "Conferma importazione batch", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
        }

        /// <summary>
        /// Refuses a coordinator that has no prepared authorization or is not in the Ready state.
        /// The authorization is captured here and later passed unchanged to RunAsync.
        /// </summary>
        internal BatchExecutionForm(BatchExecutionCoordinator coordinator, string accountDisplayName, Func<IWin32Window,string,bool> confirmStart)
        {
            if (confirmStart == null) throw new ArgumentNullException("confirmStart");
            this.confirmStart = confirmStart;
            this.coordinator=coordinator ?? throw new ArgumentNullException("coordinator");
            authorization = coordinator.PreparedAuthorization;
            if (authorization == null || coordinator.Progress.RunState != ExecutionRunState.Ready) throw new ArgumentException("Il coordinator deve fornire un piano preparato prima dell'apertura.","coordinator");
            // Applying the initial progress makes ViewState.Progress non-null before Render reads
            // it.
            ViewState=new ExecutionViewState(coordinator.Plan); ViewState.Apply(coordinator.Progress);
            ConfirmationText = "Account: " + accountDisplayName + " — ID: " + coordinator.AccountId + "\r\n" +
                "Zone pianificate: " + coordinator.Plan.Count + "\r\n\r\n" +
                "Verranno create nuove zone su Cloudflare e importati i relativi file BIND.\r\n" +
                "Le operazioni già riuscite non vengono annullate automaticamente se una zona successiva fallisce.\r\n\r\nConfermare l'avvio dell'importazione?";
            FormLayout.Configure(this,"CFBatchImporter — Importazione batch"); ClientSize=new System.Drawing.Size(1100,740); MinimumSize=new System.Drawing.Size(900,660);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),ColumnCount=1,RowCount=10};
            // The layout has ten rows: six fixed header rows, the grid taking the remaining
            // height, then the detail box, the status box and the buttons. The row indices in the
            // Add calls below follow this order.
            foreach(int h in new[]{32,32,30,24,26,40}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); foreach(int h in new[]{64,80,40}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            root.Controls.Add(FormLayout.ReadOnlyText("ExecutionAccount","Account: "+accountDisplayName+" — ID: "+coordinator.AccountId),0,0);
            root.Controls.Add(FormLayout.ReadOnlyText("ExecutionBatch","Batch associato: "+BatchStatePath),0,1);
            root.Controls.Add(counters,0,2); root.Controls.Add(progressBar,0,3); root.Controls.Add(progressText,0,4); root.Controls.Add(current,0,5);
            // The fill weights total 100 across the Domain, Phase, Result and Detail columns.
            grid.Columns[0].FillWeight=24;grid.Columns[1].FillWeight=23;grid.Columns[2].FillWeight=17;grid.Columns[3].FillWeight=36; grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None;
            // Grid rows are added in the same order as ViewState.Rows, so index i refers to the
            // same zone in both. Render and ShowDetail rely on this.
            foreach(ExecutionViewState.Row r in ViewState.Rows) grid.Rows.Add(r.Domain,r.Phase,r.Result,r.Detail);
            grid.SelectionChanged += delegate { ShowDetail(); }; root.Controls.Add(grid,0,6);
            detail.Multiline=status.Multiline=true; detail.ScrollBars=status.ScrollBars=ScrollBars.Vertical; root.Controls.Add(detail,0,7); root.Controls.Add(status,0,8);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill}; buttons.Controls.AddRange(new Control[]{start,stop,results}); root.Controls.Add(buttons,0,9); Controls.Add(root);
            start.Click += async delegate { await StartAsync(); }; stop.Click += delegate { RequestStop(); }; results.Click += delegate { if(ResultsRequested!=null) ResultsRequested(BatchStatePath); };
            // Subscribed only after all controls exist, because a drained notification renders
            // into them.
            coordinator.ProgressChanged += OnProgress;
            Render();
        }

        // Confirms with the operator, then starts the batch on a
        // worker thread. All user-visible state changes here happen on the
        // UI thread.
        internal async Task StartAsync()
        {
            // Re-entry guard: clicks while the dialog is open, after launch or after closing do
            // nothing.
            if (closed || started || confirming) return;
            confirming = true;
            // Disabled during the modal confirmation and re-enabled afterwards unless the form
            // closed meanwhile. It is disabled again below once the run starts.
            start.Enabled = false;
            bool confirmed;
            try
            {
                confirmed = confirmStart(this, ConfirmationText);
            }
            finally
            {
                confirming = false;
                if (!closed) start.Enabled = true;
            }
            if (closed || !confirmed) return;
            started = active = true;
            start.Enabled = false; stop.Enabled = true;
            status.Text = "Avvio: validazione del piano in corso…";
            // RunAsync runs on the thread pool so the UI stays responsive. Per-zone progress
            // arrives through OnProgress; this await only yields the final result.
            ExecutionTask = Task.Run(delegate { return coordinator.RunAsync(authorization); });
            try
            {
                await ExecutionTask;
                // Drains anything still queued, so the final state is on screen before results are
                // checked.
                if (!closed) DrainNotifications();
            }
            catch (Exception)
            {
                // An exception from the run leaves the rows as last rendered. The message directs
                // the operator to the persisted state.
                if (!closed) status.Text = "Batch interrotto per un errore inatteso. Verificare lo stato persistente prima di un nuovo workflow.";
            }
            finally
            {
                // active is cleared even on failure, so closing is no longer refused and
                // RequestStop becomes a no-op.
                active = false;
                if (!closed) stop.Enabled = false;
            }
            if (closed) return;
            if (ExecutionFinished != null) ExecutionFinished();
            // Reads the saved results off the UI thread. The button is enabled if at least one
            // zone succeeded or the run completed; a read error leaves it disabled.
            try { var r = await Task.Run(delegate { return NameserverResult.Read(BatchStatePath); }); if(!closed) results.Enabled = r.Success>0 || ViewState.Progress.RunState==ExecutionRunState.Completed; } catch(Exception) {}
            // A completed run opens the results view straight away.
            if(!closed && ViewState.Progress.RunState==ExecutionRunState.Completed && ResultsRequested!=null) ResultsRequested(BatchStatePath);
        }

        internal void RequestStop()
        {
            // Forwards at most one stop request, and only while a run is active. The coordinator
            // decides when it can halt; UI controls are touched only if the form is still open.
            if(!active||stopSent) return;
            stopSent=true; coordinator.RequestStop(); if(closed) return; stop.Enabled=false;
            status.Text="Arresto richiesto. Attesa del punto sicuro: la zona già creata deve completare importazione e salvataggio, anche durante l'attesa import. Nessuna zona successiva partirà.";
        }

        /// <summary>
        /// Called from the worker thread. It only queues the snapshot and posts a single drain for
        /// a burst of events. An InvalidOperationException from BeginInvoke is ignored.
        /// </summary>
        private void OnProgress(object sender, ExecutionProgress progress)
        {
            lock(notificationsLock)
            {
                if(closed) return;
                notifications.Enqueue(progress);
                if(notificationPending) return;
                notificationPending=true;
            }
            try { BeginInvoke(new Action(DrainNotifications)); } catch(InvalidOperationException) {}
        }
        
        /// <summary>
        /// Runs on the UI thread and empties the queue one item at a time. The lock is held only to
        /// dequeue, so Apply and Render run outside it. Clearing notificationPending under the lock
        /// when the queue is empty lets the next OnProgress post a fresh drain without losing
        /// items.
        /// </summary>
        private void DrainNotifications()
        {
            while(true)
            {
                ExecutionProgress progress;
                lock(notificationsLock)
                {
                    if(closed) { notifications.Clear(); notificationPending=false; break; }
                    if(notifications.Count==0) { notificationPending=false; break; }
                    progress=notifications.Dequeue();
                }
                ViewState.Apply(progress); Render();
            }
        }
        private void Render()
        {
            // Only the grid row whose FileName matches the latest progress is refreshed. The
            // counters, bar, current-zone text and status are rebuilt on every call.
            var p=ViewState.Progress;
            for(int i=0; i<ViewState.Rows.Count; i++) { var r=ViewState.Rows[i]; if(r.FileName==p.FileName) grid.Rows[i].SetValues(r.Domain,r.Phase,r.Result,r.Detail); }
            counters.Text="Pianificate: "+ViewState.Rows.Count+"    Success: "+ViewState.Success+"    Failed: "+ViewState.Failed+"    SkippedPresent: "+ViewState.SkippedPresent+"    Restanti: "+ViewState.Remaining;
            // Maximum is at least 1 so an empty plan still gives a valid bar. For example, 5 rows
            // with 2 finished shows 2 / 5.
            progressBar.Maximum=Math.Max(1,ViewState.Rows.Count); progressBar.Value=ViewState.Finished; progressText.Text=ViewState.Finished+" / "+ViewState.Rows.Count+" — esiti salvati o zone già presenti";
            string phase=ExecutionViewState.PhaseText(p.Stage);
            if(p.RunState==ExecutionRunState.PersistenceFailed) phase="Errore salvataggio";
            else if(p.RunState==ExecutionRunState.Stopped || p.RunState==ExecutionRunState.Rejected) phase+=" — batch interrotto";
            current.Text=p.Domain==null ? "Zona corrente: —\r\nFase: In attesa" : "Zona corrente: "+p.Domain+"\r\nFase: "+phase;
            if(p.RunState==ExecutionRunState.PersistenceFailed) { status.ForeColor=System.Drawing.Color.DarkRed; status.Text="CRITICO — Batch interrotto. "+p.Message; }
            else if(p.RunState==ExecutionRunState.Completed) status.Text="Batch completato. "+p.Message;
            else if(p.RunState==ExecutionRunState.Stopped || p.RunState==ExecutionRunState.Rejected) status.Text="Batch interrotto. "+p.Message;
            else if(!stopSent) status.Text=p.Message;
            ShowDetail();
        }
        /// <summary>
        /// The index check keeps a grid row without a matching view-state row from being read.
        /// </summary>
        private void ShowDetail() { if(grid.CurrentRow!=null && grid.CurrentRow.Index < ViewState.Rows.Count) detail.Text=ViewState.Rows[grid.CurrentRow.Index].Domain+" — "+ViewState.Rows[grid.CurrentRow.Index].Detail; }
        /// <summary>
        /// Closing is refused while the confirmation is open. During a run it is refused and a stop
        /// is requested instead, so the operator must close again after the run ends.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        { if(confirming) e.Cancel=true; if(active){e.Cancel=true;RequestStop();} base.OnFormClosing(e); }
        /// <summary>
        /// Sets closed under the lock so nothing more is queued and a running drain stops, then
        /// unsubscribes. RequestStop still reaches the coordinator if a run is active, but skips
        /// the UI updates.
        /// </summary>
        protected override void Dispose(bool disposing) { if(disposing) { lock(notificationsLock) { closed=true; notifications.Clear(); } coordinator.ProgressChanged-=OnProgress; RequestStop(); } base.Dispose(disposing); }
    }
}
