/*
 * Runs a Cloudflare session in one window: it verifies a token, lists the accounts that token can
 * reach, pages and searches the chosen account's zones, checks the batch state file against that
 * account without changing it, and then prepares an import plan. The listing, checking and
 * preparingExecution flags, together with connectionState, are tested at the start of each async
 * operation so that only one of them runs at a time. After each await, an operation checks closed
 * and, where it captured one, accountVersion, so results that arrive after the form closed or the
 * account changed are dropped. ApplyState recomputes every control's enabled state from these
 * fields after each step. When a plan reaches Ready, the client and coordinator are passed on
 * through ExecutionHandoff and the form closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CFBatchImporter.Cloudflare;
using CFBatchImporter.Execution;
using CFBatchImporter.Models;
using CFBatchImporter.State;

namespace CFBatchImporter.Forms
{
    internal sealed class CloudflareConnectionForm : Form
    {
        /// <summary>
        /// Page size sent on every GetZonesAsync call, including the retry that fetches the last
        /// page.
        /// </summary>
        private const int ZonesPerPage = 50;
        private readonly CloudflareApiClient client;
        /// <summary>
        /// Bound to the selected account's Id and replaced on every account change, with the
        /// previous backend's Context invalidated before it is dropped.
        /// </summary>
        private CloudflareZoneExecutionBackend executionBackend;
        /// <summary>
        /// Result of the last successful batch check; ClearRemoteCheck resets it to null, and the
        /// execution button also needs its IsCurrent to be true.
        /// </summary>
        private ExecutionAuthorization executionAuthorization;
        private bool preparingExecution;
        /// <summary>
        /// Exists only while CheckBatchAsync runs; AccountChanged and Dispose cancel it, and the
        /// check's finally block disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource activeCheck;
        private bool checking;
        /// <summary>
        /// Set when the local batch state fails validation; nothing in this form resets it, so the
        /// check and plan preparation stay disabled for the rest of the form's lifetime.
        /// </summary>
        private bool localBatchInvalid;
        private ConnectionState connectionState;
        private CloudflareAccountSummary selectedAccount;
        private PagedZoneResult currentResult;
        private string loadedFilter;
        private bool listing;
        /// <summary>
        /// Raised while the account list is changed in code, so that SelectedIndexChanged is not
        /// taken as a user selection.
        /// </summary>
        private bool populatingAccounts;
        /// <summary>
        /// Set in Dispose; every continuation after an await tests it before touching any control.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Incremented on every account change and account reset; async operations compare a copy
        /// captured at their start to detect that their results belong to an earlier account.
        /// </summary>
        private int accountVersion;

        /// <summary>
        /// Set only when a plan reaches Ready; when it is set, Dispose leaves the client and the
        /// backend context alive for whoever receives the handoff.
        /// </summary>
        public CloudflareExecutionHandoff ExecutionHandoff { get; private set; }
        public string BatchStatePath { get; private set; }

        public CloudflareConnectionForm(string statePath)
            : this(statePath, new CloudflareApiClient())
        {
        }

        /// <summary>
        /// Field initializers run before any constructor body, so these controls already exist when
        /// the constructor below lays them out, even though they are declared after the chaining
        /// constructor.
        /// </summary>
        private readonly TextBox tokenText = new TextBox { Name = "ApiToken", UseSystemPasswordChar = true, Dock = DockStyle.Fill };
        private readonly Button connectButton = Button("Connect", "Connetti");
        private readonly Label connectionLabel = new Label { Name = "ConnectionStatus", Dock = DockStyle.Fill, AutoSize = true };
        private readonly ComboBox accounts = new ComboBox { Name = "Accounts", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name", FormattingEnabled = true };
        private readonly Label accountLabel = new Label { Name = "AccountContext", Dock = DockStyle.Fill, AutoSize = true };
        private readonly TextBox searchText = new TextBox { Name = "ZoneSearch", Width = 300 };
        private readonly Button searchButton = Button("SearchZones", "Cerca");
        private readonly Button refreshButton = Button("RefreshZones", "Aggiorna");
        private readonly Button clearSearchButton = Button("ClearSearch", "Azzera ricerca");
        private readonly Button previousButton = Button("PreviousPage", "Pagina precedente");
        private readonly Button nextButton = Button("NextPage", "Pagina successiva");
        private readonly Label pageLabel = new Label { Name = "ZonePage", AutoSize = true, Padding = new Padding(8, 6, 8, 0) };
        private readonly DataGridView grid = FormLayout.Grid("CloudflareZones", new[] { "Dominio", "Stato", "ID zona" });
        private readonly TextBox messageText = FormLayout.ReadOnlyText("CloudflareMessage", "Inserire il token e selezionare Connetti.");
        private readonly Button checkButton = Button("CheckBatch", "Verifica batch su Cloudflare");
        private readonly Button executionButton = Button("OpenExecution", "Apri piano di importazione");
        private readonly DataGridView checkGrid = FormLayout.Grid("RemoteCheckResults", new[] { "Dominio", "Risultato" });
        private readonly TextBox checkMessage = FormLayout.ReadOnlyText("RemoteCheckMessage", "Verifica batch non ancora eseguita. Operazione read-only.");

        /// <summary>
        /// The form takes ownership of the client it receives and disposes it on close, unless an
        /// execution handoff was made.
        /// </summary>
        internal CloudflareConnectionForm(string statePath, CloudflareApiClient client)
        {
            if (string.IsNullOrWhiteSpace(statePath)) throw new ArgumentException("Percorso del file di stato richiesto.", nameof(statePath));
            // The path is resolved once, so a later change of working directory has no effect; the
            // check and the plan both use this same path.
            BatchStatePath = Path.GetFullPath(statePath);
            this.client = client;
            FormLayout.Configure(this, "CFBatchImporter — Connessione Cloudflare");
            ClientSize = new System.Drawing.Size(1050, 840);
            MinimumSize = new System.Drawing.Size(850, 780);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 7 };
            // The seven rows hold, in order: connection, account, search bar, zone grid (the only
            // row that takes the remaining height), paging, messages and the batch group.
            foreach (var height in new[] { 94, 78, 36 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (var height in new[] { 38, 65, 290 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

            var connectionLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(6) };
            connectionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            connectionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            connectionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            connectionLayout.Controls.Add(new Label { Text = "Token:", AutoSize = true }, 0, 0);
            connectionLayout.Controls.Add(tokenText, 1, 0); connectionLayout.Controls.Add(connectButton, 2, 0);
            connectionLayout.Controls.Add(connectionLabel, 1, 1);
            root.Controls.Add(Group("Connessione Cloudflare", connectionLayout), 0, 0);

            var accountLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(6) };
            accountLayout.Controls.Add(accounts, 0, 0); accountLayout.Controls.Add(accountLabel, 0, 1);
            root.Controls.Add(Group("Account", accountLayout), 0, 1);

            var searchBar = new FlowLayoutPanel { Dock = DockStyle.Fill };
            searchBar.Controls.AddRange(new Control[] { new Label { Text = "Cerca zona:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, searchText, searchButton, refreshButton, clearSearchButton });
            root.Controls.Add(searchBar, 0, 2);
            root.Controls.Add(grid, 0, 3);
            var pages = new FlowLayoutPanel { Dock = DockStyle.Fill };
            pages.Controls.AddRange(new Control[] { previousButton, pageLabel, nextButton });
            root.Controls.Add(pages, 0, 4);
            messageText.Multiline = true; messageText.ScrollBars = ScrollBars.Vertical; root.Controls.Add(messageText, 0, 5);
            var checkLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(6) };
            checkLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); checkLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            checkLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65)); checkLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            checkLayout.Controls.Add(FormLayout.ReadOnlyText("BatchStatePath", BatchStatePath), 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill }; actions.Controls.AddRange(new Control[] { checkButton, executionButton }); checkLayout.Controls.Add(actions, 0, 1);
            checkMessage.Multiline = true; checkMessage.ScrollBars = ScrollBars.Vertical; checkLayout.Controls.Add(checkMessage, 0, 2);
            checkLayout.Controls.Add(checkGrid, 0, 3);
            root.Controls.Add(Group("Batch associato", checkLayout), 0, 6);
            Controls.Add(root);

            // Shows each account as its name and id; for example, an account named Main with id
            // abc appears as "Main — abc".
            accounts.Format += (s, e) => { if (e.ListItem is CloudflareAccountSummary account) e.Value = account.Name + " — " + account.Id; };
            accounts.SelectedIndexChanged += (s, e) => AccountChanged();
            connectButton.Click += async (s, e) => await ConnectAsync();
            checkButton.Click += async (s, e) => await CheckBatchAsync();
            executionButton.Click += async (s, e) => await PrepareExecutionAsync();
            // Search, refresh and clear all restart at page 1; Previous and Next ask for a
            // neighbouring page and rely on LoadZonesPageAsync to refuse page 0 or a filter that
            // no longer matches.
            searchButton.Click += async (s, e) => await LoadZonesPageAsync(1);
            refreshButton.Click += async (s, e) => await LoadZonesPageAsync(1);
            clearSearchButton.Click += async (s, e) => { searchText.Clear(); await LoadZonesPageAsync(1); };
            previousButton.Click += async (s, e) => { if (currentResult != null) await LoadZonesPageAsync(currentResult.Page - 1); };
            nextButton.Click += async (s, e) => { if (currentResult != null) await LoadZonesPageAsync(currentResult.Page + 1); };
            // SuppressKeyPress stops the Enter key from reaching the text box, so pressing Enter
            // only starts the search.
            searchText.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await LoadZonesPageAsync(1); } };
            // Recomputed on every keystroke because the paging buttons stay enabled only while the
            // box still matches the filter of the loaded page.
            searchText.TextChanged += (s, e) => ApplyState();
            ClearZones();
            ApplyState();
        }

        internal async Task ConnectAsync()
        {
            // A new connection needs an earlier failure: the state leaves Connected only through
            // InvalidateConnection, which sets ConnectionFailed and makes Connect available again.
            if (closed || listing || checking || preparingExecution || connectionState == ConnectionState.Connecting || connectionState == ConnectionState.Connected) return;
            string token = tokenText.Text.Trim();
            if (token.Length == 0) { messageText.Text = "Inserire un token API Cloudflare prima di connettersi."; return; }
            connectionState = ConnectionState.Connecting;
            // Resets accounts, backend, check results and zones before the first await, so nothing
            // from an earlier session survives a new attempt.
            ClearAccounts();
            messageText.Text = "Verifica token e recupero account in corso…";
            ApplyState();
            try
            {
                // The local copy of the token is dropped right after verification;
                // GetAccessibleAccountsAsync takes no token argument.
                await client.VerifyTokenAsync(token); token = null;
                if (closed) return;
                var discovered = await client.GetAccessibleAccountsAsync();
                if (closed) return;
                // A token that reaches no account counts as a failed connection: authentication is
                // cleared and Connect becomes available again.
                if (discovered.Count == 0) { InvalidateConnection(); messageText.Text = "Non è stato trovato alcun account Cloudflare utilizzabile. Verificare i permessi del token."; return; }
                populatingAccounts = true;
                // With exactly one account it is selected automatically; with three, for example,
                // the selection stays at -1 until the user picks one. The populatingAccounts flag
                // keeps this from starting AccountChanged too early.
                try { foreach (var account in discovered) accounts.Items.Add(account); accounts.SelectedIndex = discovered.Count == 1 ? 0 : -1; }
                finally { populatingAccounts = false; }
                // The state becomes Connected before AccountChanged runs, because AccountChanged
                // only takes up a selection while connected.
                connectionState = ConnectionState.Connected; tokenText.Clear(); AccountChanged();
            }
            catch (CloudflareApiException exception)
            {
                if (closed) return;
                InvalidateConnection(); messageText.Text = CloudflareErrorMessages.GetMessage(exception);
            }
            catch (Exception)
            {
                if (closed) return;
                InvalidateConnection(); messageText.Text = "Non è stato possibile verificare il token e recuperare gli account in modo sicuro.";
            }
            finally { token = null; if (!closed) ApplyState(); }
        }

        internal async Task LoadZonesPageAsync(int requestedPage)
        {
            // Refused while another operation runs, without a connected account, or for pages
            // below 1.
            if (closed || listing || checking || preparingExecution || connectionState != ConnectionState.Connected || selectedAccount == null || requestedPage < 1) return;
            string filter = searchText.Text.Trim();
            // Pages after the first are only fetched for the filter already loaded; once the
            // search text is edited, only a fresh page 1 is allowed.
            if (requestedPage > 1 && filter != loadedFilter) return;
            // The account id and version are captured before the await, and the grid is emptied at
            // once so rows from another page never show during the load.
            string accountId = selectedAccount.Id; int version = accountVersion; listing = true; ClearZones(); messageText.Text = "Caricamento zone in corso…"; ApplyState();
            try
            {
                var result = await client.GetZonesAsync(accountId, filter, requestedPage, ZonesPerPage);
                if (closed || version != accountVersion) return;
                // If the list shrank in the meantime, a request for page 4 when TotalPages is now
                // 3 fetches page 3 instead; TotalPages 0 means no results, and the empty response
                // is kept.
                if (result.TotalPages > 0 && requestedPage > result.TotalPages)
                {
                    result = await client.GetZonesAsync(accountId, filter, result.TotalPages, ZonesPerPage);
                    if (closed || version != accountVersion) return;
                }
                // loadedFilter is recorded only on success, and later paging compares the search
                // box against it.
                currentResult = result; loadedFilter = filter;
                foreach (var zone in result.Items) grid.Rows.Add(zone.DomainName, zone.Status, zone.Id);
                grid.ClearSelection();
                pageLabel.Text = result.TotalPages == 0 ? "Nessuna pagina" : "Pagina " + result.Page + " di " + result.TotalPages;
                messageText.Text = result.Items.Count + " zone visualizzate — " + result.TotalCount + " risultati totali per la ricerca nell'account selezionato.";
            }
            catch (CloudflareApiException exception)
            {
                if (closed || version != accountVersion) return;
                ClearZones();
                // Only an authentication failure ends the session; other API errors keep the
                // connection and just show their message.
                if (exception.FailureKind == CloudflareFailureKind.Authentication) InvalidateConnection();
                messageText.Text = CloudflareErrorMessages.GetMessage(exception);
            }
            catch (Exception)
            {
                if (closed || version != accountVersion) return;
                ClearZones();
                // A response that cannot be processed leaves the connection in place and the grid
                // empty.
                messageText.Text = "La risposta ricevuta non può essere elaborata in modo sicuro. Nessuna zona caricata.";
            }
            finally { listing = false; if (!closed) ApplyState(); }
        }

        internal async Task CheckBatchAsync()
        {
            // Also refused once the local batch has been marked invalid.
            if (closed || checking || listing || preparingExecution || localBatchInvalid || connectionState != ConnectionState.Connected || selectedAccount == null) return;
            // The token source lets an account change or Dispose stop the check part-way through.
            checking = true; activeCheck = new CancellationTokenSource(); int version = accountVersion;
            string accountId = selectedAccount.Id;
            ClearRemoteCheck(); checkMessage.Text = "Validazione locale di JSON, workset e SHA-256 in corso…"; ApplyState();
            // Progress reports that arrive after the check ended, the account changed or the form
            // closed are ignored.
            var progress = new Progress<string>(text => { if (!closed && checking && version == accountVersion) checkMessage.Text = text; });
            try
            {
                // The authorization is produced against the backend bound to the account that was
                // current when the check started.
                var authorization = await RemoteZoneCheck.AuthorizeExecutionAsync(BatchStatePath, executionBackend, progress, activeCheck.Token);
                if (closed || version != accountVersion) return;
                executionAuthorization = authorization;
                var items = authorization.Items;
                foreach (var item in items) checkGrid.Rows.Add(item.Domain, item.Presence.ToString());
                checkGrid.ClearSelection();
                // Absent is the remainder, so any presence other than Present counts as Absent;
                // for example, 10 items with 7 present give "Present: 7, Absent: 3".
                int present = items.Count(item => item.Presence == RemoteZonePresence.Present);
                checkMessage.Text = items.Count == 0 ? "Nessuna zona NotProcessed da verificare. Nessuna lookup eseguita; JSON invariato."
                    : "Verifica completa — NotProcessed: " + items.Count + ", Present: " + present + ", Absent: " + (items.Count - present) + ". Account: " + accountId + ". Read-only: JSON invariato.";
            }
            catch (StateValidationException exception)
            {
                if (closed || version != accountVersion) return;
                // A local validation failure blocks any further check or plan for this form.
                localBatchInvalid = true;
                ClearRemoteCheck();
                checkMessage.Text = exception.Message;
            }
            catch (CloudflareApiException exception)
            {
                if (closed || version != accountVersion) return;
                // Unlike zone listing, any API failure during the check ends the session.
                InvalidateConnection(); checkMessage.Text = CloudflareErrorMessages.GetRemoteCheckMessage(exception);
            }
            catch (Exception)
            {
                if (closed || version != accountVersion) return;
                InvalidateConnection(); checkMessage.Text = "Verifica interrotta per un problema di comunicazione o una risposta inattesa. Risultati scartati; JSON invariato. Riconnettersi e avviare una nuova verifica completa.";
            }
            finally { activeCheck.Dispose(); activeCheck = null; checking = false; if (!closed) ApplyState(); }
        }

        private void ClearRemoteCheck()
        {
            // Drops the authorization together with its rows, so the execution button can never
            // act on results from an earlier check.
            executionAuthorization = null; checkGrid.Rows.Clear();
            checkMessage.Text = "Verifica batch non ancora eseguita per questo account. Operazione read-only.";
        }

        /// <summary>
        /// Runs on a user selection and explicitly after connecting; it rebinds the backend to the
        /// new account and discards all work and results tied to the old one.
        /// </summary>
        private void AccountChanged()
        {
            if (closed || populatingAccounts) return;
            // A selection is taken up only while connected; in any other state the account becomes
            // null and no backend is built.
            selectedAccount = connectionState == ConnectionState.Connected ? accounts.SelectedItem as CloudflareAccountSummary : null;
            executionBackend?.Context.Invalidate();
            executionBackend = selectedAccount == null ? null : new CloudflareZoneExecutionBackend(client, selectedAccount.Id);
            // The version is incremented before the cancel, so the cancelled check sees a mismatch
            // when it resumes and leaves the controls alone.
            accountVersion++; if (checking) activeCheck.Cancel(); ClearRemoteCheck(); searchText.Clear(); ClearZones();
            messageText.Text = selectedAccount == null ? "Selezionare un account per navigare le zone." : "Account selezionato. Usare Aggiorna o Cerca per caricare le zone.";
            ApplyState();
        }

        private void ClearZones()
        {
            currentResult = null; loadedFilter = null; grid.Rows.Clear(); pageLabel.Text = "Pagina —";
        }

        private void ClearAccounts()
        {
            // The backend context is invalidated and the version incremented, so pending
            // operations discard their results.
            executionBackend?.Context.Invalidate(); executionBackend = null; ClearRemoteCheck();
            selectedAccount = null; accountVersion++;
            populatingAccounts = true;
            // SelectedIndex is cleared before Items, both under populatingAccounts, so
            // AccountChanged does not run during the reset.
            try { accounts.SelectedIndex = -1; accounts.Items.Clear(); }
            finally { populatingAccounts = false; }
            searchText.Clear(); ClearZones();
        }

        private void InvalidateConnection()
        {
            // Leaving the state at ConnectionFailed re-enables the token box and Connect through
            // ApplyState.
            client.ClearAuthentication(); connectionState = ConnectionState.ConnectionFailed; ClearAccounts();
        }

        /// <summary>
        /// Derives every enabled state and label from the fields alone, so it is called after each
        /// state change instead of controls being toggled one by one.
        /// </summary>
        private void ApplyState()
        {
            bool connected = connectionState == ConnectionState.Connected;
            bool connecting = connectionState == ConnectionState.Connecting;
            connectButton.Enabled = tokenText.Enabled = !connected && !connecting && !listing && !checking && !preparingExecution;
            // With a single account the list stays disabled, because that account was selected
            // automatically.
            accounts.Enabled = connected && accounts.Items.Count > 1 && !listing && !checking && !preparingExecution;
            bool selected = connected && selectedAccount != null && !listing && !checking && !preparingExecution;
            checkButton.Enabled = selected && !localBatchInvalid;
            executionButton.Enabled = selected && !localBatchInvalid && executionAuthorization != null && executionAuthorization.IsCurrent;
            searchText.Enabled = searchButton.Enabled = refreshButton.Enabled = clearSearchButton.Enabled = grid.Enabled = selected;
            // Paging works only on the loaded filter; for example, with "shop" loaded and "shops"
            // typed, Previous and Next stay disabled until the search runs again.
            bool currentPage = selected && currentResult != null && searchText.Text.Trim() == loadedFilter;
            previousButton.Enabled = currentPage && currentResult.Page > 1;
            // On page 3 of 3 Next is disabled; when TotalPages is 0 both buttons are disabled.
            nextButton.Enabled = currentPage && currentResult.Page < currentResult.TotalPages;
            connectionLabel.Text = connected ? "Connesso" : connecting ? "Connessione in corso" : connectionState == ConnectionState.ConnectionFailed ? "Connessione non valida" : "Non connesso";
            accountLabel.Text = selectedAccount == null ? "Nessun account selezionato" : "ID account: " + selectedAccount.Id;
        }

        private static Button Button(string name, string text) { return new Button { Name = name, Text = text, AutoSize = true }; }

        internal async Task PrepareExecutionAsync()
        {
            if (closed || preparingExecution || checking || listing || localBatchInvalid || executionAuthorization == null || selectedAccount == null) return;
            // The authorization is captured before the await, so the plan is built from the check
            // that enabled the button.
            preparingExecution = true; int version = accountVersion; var authorization = executionAuthorization; ApplyState();
            try
            {
                // A new coordinator ties together the state file store, the account-bound backend
                // and a rate limiter.
                var coordinator = new BatchExecutionCoordinator(new BatchStateStore(BatchStatePath), executionBackend, new ImportRateLimiter(new ExecutionClock()));
                var progress = await coordinator.PreparePlanAsync(authorization);
                if (closed || version != accountVersion) return;
                // A plan that is not Ready discards the check result, so a new check is needed; a
                // LocalValidation stop also blocks the batch for this form.
                if (progress.RunState != ExecutionRunState.Ready)
                {
                    ClearRemoteCheck();
                    checkMessage.Text = progress.Message;
                    if (progress.StopReason == ExecutionStopReason.LocalValidation) localBatchInvalid = true;
                    return;
                }
                // The handoff is set before Close, so Dispose sees it and leaves the client alive
                // for the receiver.
                ExecutionHandoff = new CloudflareExecutionHandoff(client, coordinator, selectedAccount.Name); Close();
            }
            catch (Exception) { if (!closed) { ClearRemoteCheck(); checkMessage.Text = "Piano non disponibile. Ripetere la validazione del batch."; } }
            finally { preparingExecution = false; if (!closed) ApplyState(); }
        }

        private static GroupBox Group(string title, Control content)
        {
            return new GroupBox { Text = title, Dock = DockStyle.Fill, Controls = { content } };
        }

        protected override void Dispose(bool disposing)
        {
            // Only the first disposing call does the cleanup: it marks the form closed, cancels a
            // running check and clears the token box.
            if (disposing && !closed)
            {
                closed = true; activeCheck?.Cancel(); tokenText.Clear();
                // Without a handoff the form still owns the client, so it invalidates the backend
                // context and disposes the client itself.
                if (ExecutionHandoff == null) { executionBackend?.Context.Invalidate(); client.Dispose(); }
            }
            base.Dispose(disposing);
        }
    }
}
