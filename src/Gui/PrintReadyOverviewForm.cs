/*
 * Shows the print-ready files of one reply folder in a two-pane window: the left list holds
 * groups, and the right list holds the files of the selected group, with buttons to open, print,
 * export and mark them done or not done. A background worker reads the folder into a catalog
 * snapshot. When the read completes, the groups are rebuilt, the first group with handed-over
 * files may be selected, and a name search in progress is run again on the new snapshot. A second
 * worker searches the documents' text; while its hits exist, the left list groups them by document
 * kind instead of by account. Reads are started by the button, F5, reactivation, export, marking
 * and a wait handle signalled for the same folder. Each worker folds requests made while it is
 * busy into one rerun.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BrataDex.Branding;
using BrataDex.Commands;
using BrataDex.Logging;
using BrataDex.Notifications;

namespace BrataDex.Gui {
    /// <summary>
    /// Lists the print-ready files of a reply folder grouped by contribution
    /// account, so they can be opened, printed, exported or marked as done.
    /// </summary>
    internal sealed class PrintReadyOverviewForm : Form {
        /// <summary>
        /// Also the caption of every message box this window shows.
        /// </summary>
        public const string WindowTitle = "BrataDex – Druckfertige Dateien";
        /// <summary>
        /// Activation rereads the folder only when the last completed read is more than this many
        /// seconds old, so switching between windows does not start a read each time.
        /// </summary>
        private const int RefreshOnActivateSeconds = 15;
        /// <summary>
        /// The name search starts this long after the last keystroke in the name box. Every
        /// keystroke restarts the timer, so typing five letters quickly starts one search, not
        /// five.
        /// </summary>
        private const int NameSearchDelayMilliseconds = 400;
        /// <summary>
        /// A trimmed query shorter than this does not search; it clears any shown hits instead. For
        /// example, "a" or "  a  " returns the lists to the account view.
        /// </summary>
        private const int NameSearchMinimumLength = 2;

        /// <summary>
        /// Its HighlightFiles list is extended in place by later refresh requests, and it is the
        /// only source for which rows are shown bold.
        /// </summary>
        private readonly OverviewHandoff handoff;
        private readonly Logger logger;
        /// <summary>
        /// Build runs on the worker thread. The highlight files are passed on through
        /// TrustAsComplete in the constructor and again on each refresh request that brings a
        /// handoff.
        /// </summary>
        private readonly PrintReadyCatalogBuilder builder = new PrintReadyCatalogBuilder();
        /// <summary>
        /// Runs catalog reads off the UI thread. Only one read runs at a time; refreshPending
        /// carries one more request.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Used only from the search worker thread.
        /// </summary>
        private readonly DocumentSearch documentSearch = new DocumentSearch();
        /// <summary>
        /// Runs the name search. Only one search runs at a time; searchPending queues one rerun.
        /// </summary>
        private readonly BackgroundWorker searchWorker = new BackgroundWorker();
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread and can call StartSearch
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer searchDelay = new System.Windows.Forms.Timer();

        private readonly Label folderLabel = new Label();
        private readonly TextBox searchBox = new TextBox();
        private readonly TextBox nameSearchBox = new TextBox();
        private readonly CheckBox onlyOpenBox = new CheckBox();
        private readonly ListView groupList = new ListView();
        private readonly ListView fileList = new ListView();
        private readonly Label hintLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly Button openButton = new Button();
        private readonly Button markButton = new Button();
        private readonly Button unmarkButton = new Button();
        private readonly Button exportButton = new Button();
        private readonly Button printButton = new Button();
        private readonly Button folderButton = new Button();
        private readonly Button refreshButton = new Button();
        private readonly Button closeButton = new Button();

        /// <summary>
        /// Latest snapshot read without error. It is null until the first read completes, and a
        /// failed read leaves the previous snapshot in place; many actions check it for null first.
        /// </summary>
        private PrintReadyCatalog catalog;
        /// <summary>
        /// Set when a refresh is asked for while a read runs. The completion handler clears it and
        /// starts one more read, so several requests collapse into a single read.
        /// </summary>
        private bool refreshPending;
        /// <summary>
        /// Time the last read completed, with or without error. MinValue means no read has finished
        /// yet, which keeps OnActivated from starting a read before the first one from OnShown
        /// completes.
        /// </summary>
        private DateTime lastRefresh = DateTime.MinValue;
        /// <summary>
        /// Non-null switches both lists into search mode; null means the account view. It is set
        /// only from a completed search whose query and catalog are still current.
        /// </summary>
        private List<SearchHit> searchHits;
        /// <summary>
        /// The query that produced searchHits, used in the status and hint texts.
        /// </summary>
        private string searchedText;
        /// <summary>
        /// The query the window currently wants, or null for none. It is volatile because the
        /// search worker's staleness delegate reads it from the worker thread while the UI thread
        /// changes it.
        /// </summary>
        private volatile string requestedSearch;
        /// <summary>
        /// Set when a search is asked for while one runs; OnSearchCompleted then calls StartSearch
        /// once more with the current box text.
        /// </summary>
        private bool searchPending;
        /// <summary>
        /// Records which column captions are in place, so UseSearchColumns only renames and resizes
        /// on an actual switch between views.
        /// </summary>
        private bool showingSearchColumns;
        /// <summary>
        /// Asks the next successful read to select the first group holding highlighted files. It is
        /// cleared once acted on, so later reads keep the user's selection.
        /// </summary>
        private bool selectFirstHighlight;
        // One bold font per list, shared by every highlighted row and released with the window.
        private Font boldGroupFont;
        private Font boldFileFont;
        /// <summary>
        /// Wait handle for the reply folder. It is null when none could be obtained, and then no
        /// outside refresh requests are heard.
        /// </summary>
        private EventWaitHandle refreshSignal;
        /// <summary>
        /// Registration that watches refreshSignal on the thread pool; it is removed before the
        /// handle is closed.
        /// </summary>
        private RegisteredWaitHandle signalRegistration;

        /// <summary>
        /// Only sets up the window and wires handlers; no read starts before OnShown.
        /// </summary>
        public PrintReadyOverviewForm(OverviewHandoff handoff, Logger logger) {
            this.handoff = handoff;
            this.logger = logger;
            Text = WindowTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            Font = new Font("Segoe UI", 9.0F);
            ClientSize = new Size(1260, 680);
            MinimumSize = new Size(980, 480);
            KeyPreview = true;

            // The icon is optional; without it the default form icon stays.
            Icon brandIcon = BrandAssets.LoadWindowIcon();
            if (brandIcon != null) {
                Icon = brandIcon;
            }
            // The files handed over at start reach the builder before any read runs.
            builder.TrustAsComplete(handoff.HighlightFiles);
            BuildLayout();
            worker.DoWork += OnWorkerDoWork;
            worker.RunWorkerCompleted += OnWorkerCompleted;
            // Must be on, otherwise ReportProgress in OnSearchDoWork throws.
            searchWorker.WorkerReportsProgress = true;
            searchWorker.DoWork += OnSearchDoWork;
            searchWorker.ProgressChanged += OnSearchProgress;
            searchWorker.RunWorkerCompleted += OnSearchCompleted;
            searchDelay.Interval = NameSearchDelayMilliseconds;
            searchDelay.Tick += delegate { StartSearch(); };
        }

        /// <summary>
        /// Builds every control with fixed pixel positions computed from the initial client size of
        /// 1260 by 680. Anchors and docking then keep items in place when the window is resized.
        /// </summary>
        private void BuildLayout() {
            Panel header = BuildHeader();

            Panel search = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 68) };
            folderLabel.AutoSize = false;
            folderLabel.AutoEllipsis = true;
            folderLabel.Location = new Point(150, 14);
            // 1260 − 150 − 160 = 950 pixels wide, leaving room for the folder button at its right;
            // AutoEllipsis shortens long paths.
            folderLabel.Size = new Size(ClientSize.Width - 150 - 160, 20);
            folderLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            folderLabel.Text = handoff.ReplyFolder;
            folderButton.Text = "Ordner öffnen";
            folderButton.Size = new Size(130, 26);
            // 1260 − 12 − 130 = 1118, so the button ends 12 pixels from the right edge and stays
            // there through its right anchor.
            folderButton.Location = new Point(ClientSize.Width - 12 - 130, 9);
            folderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            folderButton.Click += delegate { OpenFolder(); };

            searchBox.Location = new Point(150, 39);
            searchBox.Size = new Size(220, 23);
            // The account filter applies on every keystroke without delay, because it only filters
            // groups already in memory.
            searchBox.TextChanged += delegate { PopulateGroups(); };
            onlyOpenBox.Text = "Nur offene anzeigen";
            onlyOpenBox.AutoSize = true;
            onlyOpenBox.Location = new Point(392, 41);
            // Switching "only open" rebuilds the groups, and through PopulateGroups the files as
            // well.
            onlyOpenBox.CheckedChanged += delegate { PopulateGroups(); };
            Label nameLabel = new Label {
                Text = "Name suchen:",
                AutoSize = true,
                Location = new Point(570, 42)
            };
            nameSearchBox.Location = new Point(660, 39);
            nameSearchBox.Size = new Size(280, 23);
            // Stopping before starting resets the countdown, so the search runs only after
            // NameSearchDelayMilliseconds pass without typing.
            nameSearchBox.TextChanged += delegate {
                searchDelay.Stop();
                searchDelay.Start();
            };
            search.Controls.Add(new Label { Text = "Ordner:", AutoSize = true, Location = new Point(12, 14) });
            search.Controls.Add(folderLabel);
            search.Controls.Add(folderButton);
            search.Controls.Add(new Label { Text = "Beitragskonto suchen:", AutoSize = true, Location = new Point(12, 42) });
            search.Controls.Add(searchBox);
            search.Controls.Add(onlyOpenBox);
            search.Controls.Add(nameLabel);
            search.Controls.Add(nameSearchBox);

            // Single selection, because the right list always shows exactly one group.
            groupList.Dock = DockStyle.Fill;
            groupList.View = View.Details;
            groupList.FullRowSelect = true;
            groupList.HideSelection = false;
            groupList.MultiSelect = false;
            groupList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            groupList.Columns.Add("Beitragskonto", 280);
            groupList.Columns.Add("Offen", 56, HorizontalAlignment.Right);
            groupList.Columns.Add("Dateien", 60, HorizontalAlignment.Right);
            // Any change of the selected group refills the file list.
            groupList.SelectedIndexChanged += delegate { PopulateFiles(); };
            // Keeps the first column filling whatever width the other two leave.
            groupList.Resize += delegate { FillColumn(groupList, 0); };

            hintLabel.Dock = DockStyle.Top;
            hintLabel.AutoSize = false;
            hintLabel.Height = 48;
            hintLabel.Padding = new Padding(4, 2, 4, 6);

            fileList.Dock = DockStyle.Fill;
            fileList.View = View.Details;
            fileList.FullRowSelect = true;
            fileList.HideSelection = false;
            // Multiple selection lets open, print, mark and export act on several files at once.
            fileList.MultiSelect = true;
            fileList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            fileList.Columns.Add("Datei", 215);
            fileList.Columns.Add("Art", 175);
            fileList.Columns.Add("Eingang", 118);
            fileList.Columns.Add("Status", 200);
            fileList.Resize += delegate { FillColumn(fileList, 3); };
            fileList.DoubleClick += delegate { OpenSelectedFiles(); };
            fileList.SelectedIndexChanged += delegate { UpdateButtons(); };
            fileList.KeyDown += OnFileListKeyDown;

            SplitContainer split = new SplitContainer {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical
            };
            // The initial height is 680 − 52 (header) − 68 (search panel) − 6 (spacer) − 48
            // (bottom panel) = 506; docking takes over afterwards.
            split.Size = new Size(ClientSize.Width, ClientSize.Height - header.Height - 68 - 6 - 48);
            split.Panel1.Padding = new Padding(12, 0, 4, 0);
            split.Panel2.Padding = new Padding(4, 0, 12, 0);
            split.Panel1.Controls.Add(groupList);

            Panel fileToolbar = new Panel { Dock = DockStyle.Top, Height = 38 };
            // Buttons start at x 0, 108, 226, 364 and 542, each width plus an 8-pixel gap after
            // the previous one.
            PlaceLeftAligned(fileToolbar,
                new[] { openButton, printButton, exportButton, markButton, unmarkButton },
                new[] { 100, 110, 130, 170, 170 });
            openButton.Text = "Öffnen";
            printButton.Text = "Drucken …";
            exportButton.Text = "Exportieren …";
            markButton.Text = "Als erledigt markieren";
            unmarkButton.Text = "Markierung entfernen";
            openButton.Click += delegate { OpenSelectedFiles(); };
            printButton.Click += delegate { PrintSelected(); };
            exportButton.Click += delegate { ExportSelected(); };
            markButton.Click += delegate { MarkSelected(true); };
            unmarkButton.Click += delegate { MarkSelected(false); };

            // Docking is laid out from the control added last, so hintLabel takes the top, the
            // toolbar sits below it and fileList fills the rest.
            split.Panel2.Controls.Add(fileList);
            split.Panel2.Controls.Add(fileToolbar);
            split.Panel2.Controls.Add(hintLabel);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 48) };
            statusLabel.AutoSize = false;
            statusLabel.AutoEllipsis = true;
            statusLabel.Location = new Point(12, 14);
            // 1260 − 12 − 290 = 958 pixels, leaving room for the two 120-pixel buttons placed at
            // the right.
            statusLabel.Size = new Size(ClientSize.Width - 12 - 290, 20);
            statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            refreshButton.Text = "Aktualisieren";
            closeButton.Text = "Schließen";
            PlaceRightAligned(bottom, new[] { refreshButton, closeButton });
            refreshButton.Click += delegate { StartRefresh(); };
            closeButton.Click += delegate { Close(); };
            // Escape closes the window unless ProcessCmdKey uses it first to clear a non-empty
            // name search.
            CancelButton = closeButton;

            bottom.Controls.Add(statusLabel);
            // Because the last-added control docks first, bottom takes the bottom edge, then
            // header, search and the 6-pixel spacer stack from the top, and split fills what
            // remains.
            Controls.Add(split);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
            Controls.Add(search);
            Controls.Add(header);
            Controls.Add(bottom);
            // Set after the split has been sized and placed, so the distance fits inside its
            // width.
            split.SplitterDistance = 450;
            // With no catalog and no selection, this disables every file button until a read has
            // filled the lists.
            UpdateButtons();
        }

        /// <summary>
        /// In high-contrast mode the title and rule use the system text color instead of fixed
        /// colors, so they stay visible.
        /// </summary>
        private Panel BuildHeader() {
            bool highContrast = SystemInformation.HighContrast;
            Panel header = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 52), BackColor = SystemColors.Window };
            Panel rule = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = highContrast ? SystemColors.WindowText : SystemColors.ControlLight };
            PictureBox mark = new PictureBox { Location = new Point(12, 6), Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.CenterImage };
            mark.Image = BrandAssets.LoadMark();
            Label title = new Label {
                Text = "BrataDex",
                AutoSize = true,
                Location = new Point(60, 5),
                Font = new Font("Segoe UI Semibold", 13.0F),
                ForeColor = highContrast ? SystemColors.WindowText : Color.FromArgb(23, 46, 104)
            };
            Label subtitle = new Label {
                Text = "Druckfertige Dateien nach Beitragskonto",
                AutoSize = true,
                Location = new Point(61, 28),
                ForeColor = SystemColors.GrayText
            };
            // Right-aligned at x 1260 − 12 − 200 = 1048 and anchored right, so it follows the
            // window edge.
            Label version = new Label {
                Text = BrandAssets.VersionText(),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = SystemColors.GrayText,
                Size = new Size(200, 20),
                Location = new Point(ClientSize.Width - 12 - 200, 16),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            header.Controls.Add(mark);
            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            header.Controls.Add(version);
            header.Controls.Add(rule);
            return header;
        }

        /// <summary>
        /// Places the buttons left to right at y 4, each 28 pixels high with an 8-pixel gap; widths
        /// must have at least as many items as buttons.
        /// </summary>
        private static void PlaceLeftAligned(Panel panel, Button[] buttons, int[] widths) {
            int x = 0;
            for (int i = 0; i < buttons.Length; i++) {
                buttons[i].Size = new Size(widths[i], 28);
                buttons[i].Location = new Point(x, 4);
                panel.Controls.Add(buttons[i]);
                x += widths[i] + 8;
            }
        }

        private void PlaceRightAligned(Panel panel, Button[] buttons) {
            // Right-to-left so their order on screen matches the array order.
            int x = ClientSize.Width - 12;
            // With two buttons and a width of 1260, x starts at 1248, so closeButton lands at 1128
            // and refreshButton at 1000, with an 8-pixel gap between them.
            for (int i = buttons.Length - 1; i >= 0; i--) {
                buttons[i].Size = new Size(120, 28);
                buttons[i].Location = new Point(x - 120, 8);
                buttons[i].Anchor = AnchorStyles.Top | AnchorStyles.Right;
                panel.Controls.Add(buttons[i]);
                x -= 128;
            }
        }

        /// <summary>
        /// Runs once the handle exists. In button mode the window comes to the foreground;
        /// otherwise it is raised without taking focus and flashed. The listener starts before the
        /// first read, so a request arriving during that read is queued through refreshPending.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            if (handoff.IsButtonMode) {
                WindowAttention.BringToForeground(Handle);
            } else {
                WindowAttention.RaiseWithoutStealingFocus(Handle);
                WindowAttention.Flash(Handle);
            }
            ListenForRefreshRequests();
            // Selecting a highlighted group only makes sense when files were handed over.
            selectFirstHighlight = handoff.HighlightFiles.Count > 0;
            StartRefresh();
        }

        /// <summary>
        /// Every activation stops the flashing. A read starts only after the first read has
        /// completed and the last one is more than 15 seconds old.
        /// </summary>
        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            WindowAttention.StopFlashing(Handle);
            if (lastRefresh != DateTime.MinValue && (DateTime.Now - lastRefresh).TotalSeconds > RefreshOnActivateSeconds) {
                StartRefresh();
            }
        }

        /// <summary>
        /// Stops the delayed search and clears requestedSearch, so a running search's staleness
        /// delegate sees a different query. The wait registration is removed before its handle is
        /// closed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            searchDelay.Stop();
            requestedSearch = null;
            if (signalRegistration != null) {
                signalRegistration.Unregister(null);
                signalRegistration = null;
            }
            if (refreshSignal != null) {
                refreshSignal.Close();
                refreshSignal = null;
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The callback runs on a thread-pool thread each time the handle is signalled (no timeout,
        /// not only once), so it hands the work to the UI thread with BeginInvoke. Exceptions from
        /// BeginInvoke, as when the window handle is gone, are dropped.
        /// </summary>
        private void ListenForRefreshRequests() {
            refreshSignal = OverviewWindowLock.CreateRefreshSignal(handoff.ReplyFolder);
            if (refreshSignal == null) {
                return;
            }
            EventWaitHandle signal = refreshSignal;
            signalRegistration = ThreadPool.RegisterWaitForSingleObject(signal,
                delegate {
                    try {
                        BeginInvoke(new MethodInvoker(OnRefreshRequested));
                    } catch (Exception) {
                    }
                },
                null, Timeout.Infinite, false);
        }

        /// <summary>
        /// Takes any handoff waiting for this folder and appends its highlight files to the
        /// existing list, then passes them to the builder before the reread. A minimized window is
        /// restored so the user sees the result.
        /// </summary>
        private void OnRefreshRequested() {
            OverviewHandoff next = OverviewWindowLock.TakePendingHandoff(handoff.ReplyFolder);
            if (WindowState == FormWindowState.Minimized) {
                WindowState = FormWindowState.Normal;
            }
            if (next != null) {
                for (int i = 0; i < next.HighlightFiles.Count; i++) {
                    handoff.HighlightFiles.Add(next.HighlightFiles[i]);
                }
                builder.TrustAsComplete(next.HighlightFiles);
            }
            // A request without a pending handoff, or with one in button mode, brings the window
            // to the foreground. Only a handoff outside button mode raises it quietly and flashes
            // it.
            if (next != null && !next.IsButtonMode) {
                WindowAttention.RaiseWithoutStealingFocus(Handle);
                WindowAttention.Flash(Handle);
            } else {
                WindowAttention.BringToForeground(Handle);
            }
            // The first highlighted group is selected after the next read only if this request
            // brought new files, or the first read has not yet done so. Otherwise the user's
            // selection is kept.
            selectFirstHighlight |= next != null && next.HighlightFiles.Count > 0;
            StartRefresh();
        }

        /// <summary>
        /// The only way a read starts. A call during a running read only sets refreshPending, and
        /// the refresh button stays disabled until the read completes.
        /// </summary>
        private void StartRefresh() {
            if (worker.IsBusy) {
                refreshPending = true;
                return;
            }
            refreshButton.Enabled = false;
            statusLabel.Text = "Die Liste wird gelesen …";
            worker.RunWorkerAsync(handoff.ReplyFolder);
        }

        /// <summary>
        /// Runs on a worker thread. An exception thrown by Build arrives as e.Error in
        /// OnWorkerCompleted.
        /// </summary>
        private void OnWorkerDoWork(object sender, DoWorkEventArgs e) {
            e.Result = builder.Build((string)e.Argument);
        }

        private void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // A read can finish after the form is disposed, like a search; then nothing is applied
            // and no further read or search is started.
            if (IsDisposed) {
                return;
            }
            // lastRefresh is set after a failed read too, so a failing folder is not reread on
            // every activation within 15 seconds.
            refreshButton.Enabled = true;
            lastRefresh = DateTime.Now;
            // After a failure the previous catalog and lists stay as they were; only the status
            // line reports the error.
            if (e.Error != null) {
                Log("event=print-ready-overview-read-failed folder=" + handoff.ReplyFolder + " message=" + e.Error.Message + ".");
                statusLabel.Text = "Der Ordner konnte nicht gelesen werden: " + e.Error.Message;
            } else {
                catalog = (PrintReadyCatalog)e.Result;
                // The groups are rebuilt before the highlighted group is picked, because that
                // search walks the rows just added.
                PopulateGroups();
                if (selectFirstHighlight) {
                    selectFirstHighlight = false;
                    SelectFirstHighlightedGroup();
                }
                statusLabel.Text = DescribeCatalog(catalog);
                // A running name search is repeated on the new snapshot.
                if (NameQuery().Length >= NameSearchMinimumLength) {
                    StartSearch();
                }
            }
            // At most one queued read runs, however many requests arrived during this one.
            if (refreshPending) {
                refreshPending = false;
                StartRefresh();
            }
        }

        /// <summary>
        /// Trimmed, so spaces alone count as an empty query.
        /// </summary>
        private string NameQuery() {
            return nameSearchBox.Text.Trim();
        }

        /// <summary>
        /// Called from the delay timer, Enter, Escape and read completion. Stopping the timer first
        /// keeps a search started by Enter from running again when the delay expires.
        /// </summary>
        private void StartSearch() {
            string query = NameQuery();
            searchDelay.Stop();
            // A query that is too short withdraws the request. If hits were shown, the lists
            // return to the account view and the status line to the catalog summary.
            if (query.Length < NameSearchMinimumLength) {
                requestedSearch = null;
                if (searchHits != null) {
                    searchHits = null;
                    searchedText = null;
                    PopulateGroups();
                    statusLabel.Text = catalog == null ? string.Empty : DescribeCatalog(catalog);
                }
                return;
            }
            // Recorded even before the first catalog exists; the first completed read then starts
            // the search, because it checks the box text.
            requestedSearch = query;
            if (catalog == null) {
                return;
            }
            // When the worker is busy, the running search sees requestedSearch change, and
            // searchPending starts the new query when it completes.
            if (searchWorker.IsBusy) {
                searchPending = true;
                return;
            }
            statusLabel.Text = "Suche nach \u201E" + query + "\u201C …";
            // The catalog and the query are captured together, so the completion handler can check
            // that both are still current.
            searchWorker.RunWorkerAsync(new SearchRequest(catalog, query));
        }

        /// <summary>
        /// Runs on the worker thread. The first delegate returns true once the window wants another
        /// query or none, so the search can tell its work is stale. Progress goes out as a whole
        /// percentage with the query attached: 37 of 120 documents gives 3700 / 120 = 30 %, and a
        /// total of 0 gives 0 instead of dividing by zero.
        /// </summary>
        private void OnSearchDoWork(object sender, DoWorkEventArgs e) {
            SearchRequest request = (SearchRequest)e.Argument;
            request.Hits = documentSearch.Search(request.Catalog, request.Query,
                delegate { return !string.Equals(requestedSearch, request.Query, StringComparison.Ordinal); },
                delegate(int done, int total) {
                    searchWorker.ReportProgress(total == 0 ? 0 : done * 100 / total, request.Query);
                });
            // Sorted here, so the UI thread only displays the hits.
            request.Hits.Sort(DocumentSearch.CompareHits);
            e.Result = request;
        }

        /// <summary>
        /// Progress from a search whose query is no longer wanted does not overwrite the status
        /// line.
        /// </summary>
        private void OnSearchProgress(object sender, ProgressChangedEventArgs e) {
            string query = (string)e.UserState;
            if (string.Equals(query, requestedSearch, StringComparison.Ordinal)) {
                statusLabel.Text = "Suche nach \u201E" + query + "\u201C … " + e.ProgressPercentage + " %";
            }
        }

        private void OnSearchCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (IsDisposed) {
                return;
            }
            // After a failed search the previously shown hits, if any, stay in place.
            if (e.Error != null) {
                Log("event=print-ready-overview-search-failed message=" + e.Error.Message + ".");
                statusLabel.Text = "Die Suche ist fehlgeschlagen: " + e.Error.Message;
            } else {
                // The catalog must also be the one now shown: if a read finished during the
                // search, the hits belong to an old snapshot, and the rerun started by
                // OnWorkerCompleted replaces them.
                SearchRequest request = (SearchRequest)e.Result;
                // Only the answer to the query currently in the box may be
                // shown; an earlier one is dropped, and a query typed while
                // this one was running runs next.
                if (string.Equals(request.Query, requestedSearch, StringComparison.Ordinal)
                    && ReferenceEquals(request.Catalog, catalog)) {
                    searchHits = request.Hits;
                    searchedText = request.Query;
                    Log("event=print-ready-overview-search hits=" + searchHits.Count + ".");
                    PopulateGroups();
                    statusLabel.Text = DescribeSearch();
                }
            }
            // Runs the query typed during this search, whether or not this result was shown.
            if (searchPending) {
                searchPending = false;
                StartSearch();
            }
        }

        /// <summary>
        /// Counts the distinct document kinds among the hits. For example, three hits of kinds A, B
        /// and A give "3 Druckfassungen in 2 Dokumentarten". It is called only right after hits are
        /// set, while catalog is their snapshot.
        /// </summary>
        private string DescribeSearch() {
            List<string> kinds = new List<string>();
            if (searchHits.Count == 0) {
                return "Keine Druckfassung enthält \u201E" + searchedText + "\u201C.";
            }
            for (int i = 0; i < searchHits.Count; i++) {
                string kind = PrintReadyCatalog.KindLabel(searchHits[i].Entry);
                if (!kinds.Contains(kind)) {
                    kinds.Add(kind);
                }
            }
            return "\u201E" + searchedText + "\u201C: " + searchHits.Count
                + (searchHits.Count == 1 ? " Druckfassung" : " Druckfassungen")
                + " in " + kinds.Count + (kinds.Count == 1 ? " Dokumentart" : " Dokumentarten")
                + ". Stand " + catalog.ScannedAt.ToString("HH:mm") + " Uhr."
                + (catalog.JournalReadable ? string.Empty
                    : " Die Liste der erledigten Dateien ist nicht lesbar – Markieren ist gesperrt.");
        }

        /// <summary>
        /// Chooses one of three summaries: a pointer to the catalog's listed subfolders when the
        /// print-ready folder is missing, an empty notice when there are no entries, or counts of
        /// files, account groups and open files.
        /// </summary>
        private static string DescribeCatalog(PrintReadyCatalog current) {
            int accounts = 0;
            if (!current.PrintReadyFolderExists && current.PrintReadySubfolders.Count > 0) {
                return "Hier liegen keine druckfertigen Dateien, aber "
                    + SubfolderPhrase(current.PrintReadySubfolders)
                    + ". Stand " + current.ScannedAt.ToString("HH:mm") + " Uhr.";
            }
            if (!current.PrintReadyFolderExists || current.Entries.Count == 0) {
                return "In diesem Ordner liegen noch keine druckfertigen Dateien."
                    + " Stand " + current.ScannedAt.ToString("HH:mm") + " Uhr.";
            }
            // Only Account groups count as accounts, while open files are counted over all
            // entries. Three account groups plus one review group with ten entries, four of them
            // open, give "10 Dateien, 3 Beitragskonten, 4 offen".
            for (int i = 0; i < current.Groups.Count; i++) {
                if (current.Groups[i].Kind == CatalogGroupKind.Account) {
                    accounts++;
                }
            }
            int open = 0;
            for (int i = 0; i < current.Entries.Count; i++) {
                if (current.Entries[i].IsOpen) {
                    open++;
                }
            }
            return current.Entries.Count + (current.Entries.Count == 1 ? " Datei" : " Dateien")
                + ", " + accounts + (accounts == 1 ? " Beitragskonto" : " Beitragskonten")
                + ", " + open + " offen. Stand " + current.ScannedAt.ToString("HH:mm") + " Uhr."
                + (current.JournalReadable ? string.Empty
                    : " Die Liste der erledigten Dateien ist nicht lesbar – Markieren ist gesperrt.");
        }

        /// <summary>
        /// Wraps each name in low and high quotes and picks singular or plural. ["A"] gives "im
        /// Unterordner „A“", and ["A", "B"] gives "in den Unterordnern „A“, „B“".
        /// </summary>
        private static string SubfolderPhrase(List<string> names) {
            List<string> quoted = new List<string>();
            for (int i = 0; i < names.Count; i++) {
                quoted.Add("\u201E" + names[i] + "\u201C");
            }
            return (names.Count == 1 ? "im Unterordner " : "in den Unterordnern ")
                + string.Join(", ", quoted.ToArray());
        }

        /// <summary>
        /// Shown in the hint area when no group is selected. It is empty unless the print-ready
        /// folder is missing and the catalog lists subfolders with print-ready files.
        /// </summary>
        private string MisplacedFolderHint() {
            if (catalog == null || catalog.PrintReadyFolderExists || catalog.PrintReadySubfolders.Count == 0) {
                return string.Empty;
            }
            return "Dieser Ordner hat keinen Unterordner \u201Eprint-ready"
                + "\u201C; druckfertige Dateien gibt es "
                + SubfolderPhrase(catalog.PrintReadySubfolders)
                + ". Öffnen Sie die Übersicht für den Ordner, in dem die Rückmeldungen"
                + " gespeichert werden.";
        }

        /// <summary>
        /// The selected key is read before the list is cleared, so the same group stays selected
        /// after a rebuild; if it vanished or is filtered out, the first row is selected. Nothing
        /// happens before the first catalog exists, and search hits switch to grouping by kind.
        /// </summary>
        private void PopulateGroups() {
            string selectedKey = SelectedGroupKey();
            string filter = searchBox.Text.Trim();
            if (catalog == null) {
                return;
            }
            if (searchHits != null) {
                PopulateSearchGroups(selectedKey, filter);
                return;
            }
            UseSearchColumns(false);
            groupList.BeginUpdate();
            groupList.Items.Clear();
            for (int i = 0; i < catalog.Groups.Count; i++) {
                CatalogGroup group = catalog.Groups[i];
                // MatchesFilter accepts only account groups, so any text in the filter box hides
                // every non-account group.
                if (filter.Length > 0 && !MatchesFilter(group, filter)) {
                    continue;
                }
                // Groups that cannot be marked stay visible even with "only open" on, since being
                // open has no meaning for them.
                if (onlyOpenBox.Checked && group.IsMarkable && group.OpenCount == 0) {
                    continue;
                }
                ListViewItem item = new ListViewItem(group.Label);
                if (ContainsHighlighted(group)) {
                    // The files of the newest run are found without scrolling
                    // through everything.
                    item.Font = boldGroupFont ?? (boldGroupFont = new Font(groupList.Font, FontStyle.Bold));
                }
                // A dash instead of an open count for groups that cannot be marked.
                item.SubItems.Add(group.IsMarkable ? group.OpenCount.ToString() : "–");
                item.SubItems.Add(group.Entries.Count.ToString());
                item.Tag = group;
                // Review and internal groups are red, matching the red hint shown for them.
                if (group.Kind == CatalogGroupKind.Review || group.Kind == CatalogGroupKind.Internal) {
                    item.ForeColor = Color.DarkRed;
                }
                groupList.Items.Add(item);
                if (string.Equals(group.Key, selectedKey, StringComparison.Ordinal)) {
                    item.Selected = true;
                }
            }
            // After a rebuild some group is always selected whenever any row exists, so the file
            // list is never left empty by the rebuild alone.
            if (groupList.SelectedItems.Count == 0 && groupList.Items.Count > 0) {
                groupList.Items[0].Selected = true;
            }
            // PopulateFiles is called explicitly, so the file list is refreshed even when the
            // selected row did not change.
            groupList.EndUpdate();
            FillColumn(groupList, 0);
            PopulateFiles();
        }

        /// <summary>
        /// Non-account groups never match. An account group matches on its key, with leading zeros
        /// forgiven, or on its label ignoring case.
        /// </summary>
        private static bool MatchesFilter(CatalogGroup group, string filter) {
            if (group.Kind != CatalogGroupKind.Account) {
                return false;
            }
            return KeyMatches(group.Key, filter)
                || group.Label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Leading zeros are also dropped from the filter, so "00123" matches a key containing
        /// "123". A filter of only zeros, such as "000", leaves digits empty and must match
        /// literally. An empty key never matches.
        /// </summary>
        private static bool KeyMatches(string key, string filter) {
            string digits = filter.TrimStart('0');
            return key.Length > 0
                && (key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || (digits.Length > 0 && key.IndexOf(digits, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        // The hits are grouped by the kind of document.
        private void PopulateSearchGroups(string selectedKey, string filter) {
            // Groups keep the order in which each kind first appears, and the hits inside keep
            // their sorted order. The account filter here tests each entry's key only, not a
            // label.
            List<SearchResultGroup> groups = new List<SearchResultGroup>();
            Dictionary<string, SearchResultGroup> byKind = new Dictionary<string, SearchResultGroup>(StringComparer.Ordinal);
            for (int i = 0; i < searchHits.Count; i++) {
                CatalogEntry entry = searchHits[i].Entry;
                string kind = PrintReadyCatalog.KindLabel(entry);
                if (filter.Length > 0 && !KeyMatches(entry.Key, filter)) {
                    continue;
                }
                // Only entries that can be marked and are not open are dropped; entries that
                // cannot be marked stay.
                if (onlyOpenBox.Checked && entry.CanMark && !entry.IsOpen) {
                    continue;
                }
                SearchResultGroup group;
                if (!byKind.TryGetValue(kind, out group)) {
                    group = new SearchResultGroup(kind);
                    byKind[kind] = group;
                    groups.Add(group);
                }
                group.Hits.Add(searchHits[i]);
            }
            // Captions switch before the rows are added, so the first column reads as a document
            // kind.
            UseSearchColumns(true);
            groupList.BeginUpdate();
            groupList.Items.Clear();
            for (int i = 0; i < groups.Count; i++) {
                ListViewItem item = new ListViewItem(groups[i].Kind);
                item.SubItems.Add(groups[i].OpenCount.ToString());
                item.SubItems.Add(groups[i].Hits.Count.ToString());
                item.Tag = groups[i];
                if (groups[i].ContainsHighlighted(this)) {
                    item.Font = boldGroupFont ?? (boldGroupFont = new Font(groupList.Font, FontStyle.Bold));
                }
                groupList.Items.Add(item);
                // Keys have the form "search:" plus the kind, so a selected kind stays selected
                // when hits are refreshed but never matches an account key.
                if (string.Equals(groups[i].Key, selectedKey, StringComparison.Ordinal)) {
                    item.Selected = true;
                }
            }
            if (groupList.SelectedItems.Count == 0 && groupList.Items.Count > 0) {
                groupList.Items[0].Selected = true;
            }
            groupList.EndUpdate();
            FillColumn(groupList, 0);
            PopulateFiles();
        }

        /// <summary>
        /// Switches the captions of the first group column and the second file column between the
        /// account and search views; the last file column is then refitted to the new width of the
        /// second.
        /// </summary>
        private void UseSearchColumns(bool search) {
            if (search == showingSearchColumns) {
                return;
            }
            showingSearchColumns = search;
            groupList.Columns[0].Text = search ? "Dokumentart" : "Beitragskonto";
            fileList.Columns[1].Text = search ? "Fundstelle" : "Art";
            // The found passage needs more room than the type.
            fileList.Columns[1].Width = search ? 260 : 175;
            FillColumn(fileList, 3);
        }

        /// <summary>
        /// The selected file names are remembered before clearing and selected again by name.
        /// Finished entries turn grey; review and internal entries turn red only while not
        /// finished.
        /// </summary>
        private void PopulateSearchFiles(SearchResultGroup group) {
            HashSet<string> selected = SelectedFileNames();
            fileList.BeginUpdate();
            fileList.Items.Clear();
            if (group != null) {
                for (int i = 0; i < group.Hits.Count; i++) {
                    CatalogEntry entry = group.Hits[i].Entry;
                    ListViewItem item = new ListViewItem(entry.FileName);
                    item.SubItems.Add(group.Hits[i].Excerpt);
                    item.SubItems.Add(entry.ReceivedAt == DateTime.MinValue ? "–" : entry.ReceivedAt.ToString("dd.MM.yyyy HH:mm"));
                    item.SubItems.Add(StatusText(entry));
                    if (entry.IsDone) {
                        item.ForeColor = SystemColors.GrayText;
                    } else if (entry.Group == CatalogGroupKind.Review || entry.Group == CatalogGroupKind.Internal) {
                        item.ForeColor = Color.DarkRed;
                    }
                    item.Tag = entry;
                    item.Selected = selected.Contains(entry.FileName);
                    if (IsHighlighted(entry)) {
                        item.Font = boldFileFont ?? (boldFileFont = new Font(fileList.Font, FontStyle.Bold));
                    }
                    fileList.Items.Add(item);
                }
            }
            fileList.EndUpdate();
            FillColumn(fileList, 3);
            // The hint depends on whether the search found anything at all, not only on the
            // selected kind.
            hintLabel.Text = searchHits.Count == 0
                ? "Keine Druckfassung enthält \u201E" + searchedText + "\u201C. Gesucht wird im Text"
                    + " jeder Druckfassung; Groß- und Kleinschreibung zählen nicht, \u201E\u00E4\u201C findet"
                    + " auch \u201Eae\u201C."
                : "Die Druckfassungen, in denen \u201E" + searchedText + "\u201C vorkommt – genau"
                    + " so, wie sie gedruckt werden. Exportiert wird je Beitragskonto: dazu die"
                    + " Namenssuche leeren.";
            hintLabel.ForeColor = SystemColors.ControlText;
            UpdateButtons();
        }

        /// <summary>
        /// Compared ignoring case, so rows are selected again by file name after a rebuild.
        /// </summary>
        private HashSet<string> SelectedFileNames() {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fileList.SelectedItems.Count; i++) {
                names.Add(((CatalogEntry)fileList.SelectedItems[i].Tag).FileName);
            }
            return names;
        }

        /// <summary>
        /// In search mode the selected row's SearchResultGroup is shown instead. In account mode
        /// the selected files are kept by name, and "only open" hides finished entries only in
        /// groups that can be marked.
        /// </summary>
        private void PopulateFiles() {
            CatalogGroup group = SelectedGroup();
            if (searchHits != null) {
                PopulateSearchFiles(groupList.SelectedItems.Count == 0
                    ? null
                    : groupList.SelectedItems[0].Tag as SearchResultGroup);
                return;
            }
            HashSet<string> selected = SelectedFileNames();
            fileList.BeginUpdate();
            fileList.Items.Clear();
            if (group != null) {
                for (int i = 0; i < group.Entries.Count; i++) {
                    CatalogEntry entry = group.Entries[i];
                    if (onlyOpenBox.Checked && group.IsMarkable && !entry.IsOpen) {
                        continue;
                    }
                    ListViewItem item = new ListViewItem(entry.FileName);
                    item.SubItems.Add(PrintReadyCatalog.KindLabel(entry));
                    item.SubItems.Add(entry.ReceivedAt == DateTime.MinValue ? "–" : entry.ReceivedAt.ToString("dd.MM.yyyy HH:mm"));
                    item.SubItems.Add(StatusText(entry));
                    if (entry.IsDone) {
                        item.ForeColor = SystemColors.GrayText;
                    }
                    item.Tag = entry;
                    item.Selected = selected.Contains(entry.FileName);
                    if (IsHighlighted(entry)) {
                        item.Font = boldFileFont ?? (boldFileFont = new Font(fileList.Font, FontStyle.Bold));
                    }
                    fileList.Items.Add(item);
                }
            }
            fileList.EndUpdate();
            FillColumn(fileList, 3);
            // With no group selected, the hint tells where print-ready files were found, or is
            // empty.
            hintLabel.Text = group == null
                ? MisplacedFolderHint()
                : GroupHint(group);
            // Red for review and internal groups, and for the folder hint shown when no group is
            // selected.
            hintLabel.ForeColor = group == null
                || (group.Kind != CatalogGroupKind.Account
                    && group.Kind != CatalogGroupKind.Other
                    && group.Kind != CatalogGroupKind.Confirmation)
                ? Color.DarkRed : SystemColors.ControlText;
            UpdateButtons();
        }

        /// <summary>
        /// True as soon as one entry of the group was handed over.
        /// </summary>
        private bool ContainsHighlighted(CatalogGroup group) {
            for (int i = 0; i < group.Entries.Count; i++) {
                if (IsHighlighted(group.Entries[i])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works in account mode only: search rows carry a SearchResultGroup tag, so the cast
        /// yields null and nothing is selected. MultiSelect is off, so selecting the row replaces
        /// the previous selection.
        /// </summary>
        private void SelectFirstHighlightedGroup() {
            for (int i = 0; i < groupList.Items.Count; i++) {
                CatalogGroup group = groupList.Items[i].Tag as CatalogGroup;
                if (group != null && ContainsHighlighted(group)) {
                    groupList.Items[i].Selected = true;
                    groupList.Items[i].EnsureVisible();
                    return;
                }
            }
        }

        /// <summary>
        /// Compares the entry's source path with each handed-over path, ignoring case. Entries
        /// without a source path are never highlighted.
        /// </summary>
        private bool IsHighlighted(CatalogEntry entry) {
            if (string.IsNullOrEmpty(entry.SourcePath)) {
                return false;
            }
            for (int i = 0; i < handoff.HighlightFiles.Count; i++) {
                if (string.Equals(handoff.HighlightFiles[i], entry.SourcePath, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The default text covers Other and any kind not named here.
        /// </summary>
        private static string GroupHint(CatalogGroup group) {
            switch (group.Kind) {
                case CatalogGroupKind.Account:
                    return "Nur die Fälle dieses Dienstgebers. Jede Seite nennt ihn unten in der Fußzeile –"
                        + " prüfen Sie vor dem Weitergeben, dass er zum Klienten passt.";
                case CatalogGroupKind.Review:
                    return "Diese Dateien sind keinem Dienstgeber sicher zugeordnet und dürfen nicht"
                        + " weitergegeben werden. Meist sind es gemeinsame Druckfassungen einer älteren"
                        + " Version. Bitte verständigen Sie Ihre EDV-Betreuung.";
                case CatalogGroupKind.Internal:
                    return "Fälle ohne sichere Zuordnung zu einem Dienstgeber oder eine nicht lesbare"
                        + " Rückmeldung. Nie weitergeben – mit der EDV-Betreuung oder dem Support klären.";
                case CatalogGroupKind.Confirmation:
                    return "Die Meldebestätigungen und Fehlerprotokolle von TORVOZA zu den gesendeten"
                        + " Meldungen.";
                default:
                    return "Protokolle und sonstige Rückmeldungen, die keinem einzelnen Dienstgeber"
                        + " gehören.";
            }
        }

        /// <summary>
        /// The first matching case wins: an entry being processed, then a review reason, then
        /// internal, then done or open. A done, exported entry with time and user reads like
        /// "Erledigt 01.02.2024 09:30 von &lt;user&gt; · exportiert am 03.02.2024".
        /// </summary>
        private static string StatusText(CatalogEntry entry) {
            if (entry.IsRecent) {
                return "Wird gerade verarbeitet";
            }
            if (entry.Group == CatalogGroupKind.Review) {
                return ReviewText(entry.ReviewReason);
            }
            if (entry.Group == CatalogGroupKind.Internal) {
                return "Nicht weitergeben";
            }
            string status = entry.IsDone ? "Erledigt" : "Offen";
            if (entry.IsDone) {
                if (entry.Journal.DoneAt != DateTime.MinValue) {
                    status += " " + entry.Journal.DoneAt.ToString("dd.MM.yyyy HH:mm");
                }
                if (!string.IsNullOrEmpty(entry.Journal.DoneBy)) {
                    status += " von " + entry.Journal.DoneBy;
                }
                if (entry.ChangedSinceDone) {
                    status += " – Inhalt seither neu erstellt";
                }
            }
            if (entry.IsExported && entry.Journal.ExportedAt != DateTime.MinValue) {
                status += " · exportiert am " + entry.Journal.ExportedAt.ToString("dd.MM.yyyy");
            }
            return status;
        }

        /// <summary>
        /// An unknown reason gives an empty status.
        /// </summary>
        private static string ReviewText(string reason) {
            switch (reason) {
                case CatalogReviewReasons.LegacyCombined:
                    return "Gemeinsame Druckfassung einer älteren Version – kann mehrere Dienstgeber enthalten";
                case CatalogReviewReasons.SourceMissing:
                    return "Die zugehörige Rückmeldung liegt nicht im Ordner";
                case CatalogReviewReasons.SourceAmbiguous:
                    return "Mehrere Rückmeldungen passen zu diesem Namen";
                case CatalogReviewReasons.SourceNotKbOrCm:
                    return "Der Name passt nicht zum Inhalt der Rückmeldung";
                case CatalogReviewReasons.SourceUnreadable:
                    return "Die zugehörige Rückmeldung ist derzeit nicht lesbar";
                case CatalogReviewReasons.NonCanonicalKey:
                    return "Unbekanntes Namensmuster";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Sets one column to the width the others leave. A client width of 700 with other columns
        /// of 56 and 60 gives 700 − 116 − 1 = 583 pixels, and never less than 80.
        /// </summary>
        private static void FillColumn(ListView list, int index) {
            int others = 0;
            for (int i = 0; i < list.Columns.Count; i++) {
                if (i != index) {
                    others += list.Columns[i].Width;
                }
            }
            list.Columns[index].Width = Math.Max(list.ClientSize.Width - others - 1, 80);
        }

        /// <summary>
        /// Null in search mode, because those rows carry SearchResultGroup tags.
        /// </summary>
        private CatalogGroup SelectedGroup() {
            return groupList.SelectedItems.Count == 0 ? null : groupList.SelectedItems[0].Tag as CatalogGroup;
        }

        /// <summary>
        /// Handles both row types, so the selection key works in either view.
        /// </summary>
        private string SelectedGroupKey() {
            object tag = groupList.SelectedItems.Count == 0 ? null : groupList.SelectedItems[0].Tag;
            CatalogGroup group = tag as CatalogGroup;
            SearchResultGroup result = tag as SearchResultGroup;
            if (group != null) {
                return group.Key;
            }
            return result == null ? null : result.Key;
        }

        /// <summary>
        /// Every file row carries its CatalogEntry in Tag, in both views.
        /// </summary>
        private List<CatalogEntry> SelectedEntries() {
            List<CatalogEntry> entries = new List<CatalogEntry>();
            for (int i = 0; i < fileList.SelectedItems.Count; i++) {
                entries.Add((CatalogEntry)fileList.SelectedItems[i].Tag);
            }
            return entries;
        }

        /// <summary>
        /// Mark needs at least one selected entry that can be marked and is not done; unmark needs
        /// a done one. Both also need a readable journal. Export depends on ExportCandidates, which
        /// works without a file selection.
        /// </summary>
        private void UpdateButtons() {
            List<CatalogEntry> selected = SelectedEntries();
            bool anyOpenSelected = false;
            bool anyDoneSelected = false;
            bool anyPrintable = false;
            for (int i = 0; i < selected.Count; i++) {
                anyOpenSelected |= selected[i].CanMark && !selected[i].IsDone;
                anyDoneSelected |= selected[i].IsDone;
                anyPrintable |= selected[i].CanPrint;
            }
            printButton.Enabled = anyPrintable;
            openButton.Enabled = selected.Count > 0;
            exportButton.Enabled = ExportCandidates().Count > 0;
            markButton.Enabled = anyOpenSelected && catalog != null && catalog.JournalReadable;
            unmarkButton.Enabled = anyDoneSelected && catalog != null && catalog.JournalReadable;
        }

        /// <summary>
        /// Collects the selected printable entries and plans copies under a wait cursor. Selected
        /// entries that cannot be printed, and planned jobs that turn out unprintable, end up in
        /// skipped. A cancelled print returns quietly; otherwise a warning lists what was not
        /// printed.
        /// </summary>
        private void PrintSelected() {
            List<CatalogEntry> selected = SelectedEntries();
            List<PrintCopyRequest> requests = new List<PrintCopyRequest>();
            List<string> skipped = new List<string>();
            for (int i = 0; i < selected.Count; i++) {
                if (selected[i].CanPrint) {
                    requests.Add(selected[i].ToPrintRequest());
                } else {
                    skipped.Add(selected[i].FileName);
                }
            }
            if (requests.Count == 0) {
                return;
            }
            IList<PlannedPrintJob> jobs;
            // The finally block restores the cursor even when planning throws.
            Cursor = Cursors.WaitCursor;
            try {
                jobs = ReceivedFilePrintService.PlanCopies(requests);
            } finally {
                Cursor = Cursors.Default;
            }
            for (int i = 0; i < jobs.Count; i++) {
                if (!jobs[i].IsPrintable) {
                    skipped.Add(jobs[i].CopyName);
                }
            }
            PrintReceivedFilesResult result = ReceivedFilePrintService.PrintPlanned(jobs, this, logger);
            Log("event=print-ready-overview-print-complete status=" + result.Status
                + " printed=" + result.PrintedFileCount + " skipped=" + result.SkippedFileCount + ".");
            // Cancelling gives neither a status text nor a warning.
            if (PrintStatuses.Is(result.Status, "cancelled")) {
                return;
            }
            if (result.PrintedFileCount > 0) {
                statusLabel.Text = (result.PrintedFileCount == 1
                        ? "1 Druckauftrag"
                        : result.PrintedFileCount + " Druckaufträge")
                    + " an \u201E" + result.PrinterName + "\u201C übergeben.";
            }
            // A warning also appears when nothing at all was printed, even without skipped files.
            if (skipped.Count > 0 || result.PrintedFileCount == 0) {
                string notPrinted = skipped.Count == 0 ? string.Empty
                    : Environment.NewLine + Environment.NewLine + "Nicht gedruckt:" + Environment.NewLine
                        + string.Join(Environment.NewLine, skipped.ToArray())
                        + Environment.NewLine + Environment.NewLine
                        + "Diese Druckfassungen passen nicht mehr zu ihrer Rückmeldung oder sind"
                        + " gerade nicht lesbar. Bitte verständigen Sie Ihre EDV-Betreuung.";
                MessageBox.Show(this,
                    (result.PrintedFileCount == 0 ? "Es wurde nichts gedruckt." : "Nicht alles wurde gedruckt.")
                        + notPrinted,
                    WindowTitle, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Only account groups export, so export is disabled in search mode and for other groups.
        /// With no file selected the whole group is a candidate; entries must be exportable and
        /// carry the group's key.
        /// </summary>
        private List<CatalogEntry> ExportCandidates() {
            CatalogGroup group = SelectedGroup();
            List<CatalogEntry> selected = SelectedEntries();
            List<CatalogEntry> candidates = new List<CatalogEntry>();
            if (group == null || group.Kind != CatalogGroupKind.Account) {
                return candidates;
            }
            if (selected.Count == 0) {
                selected = group.Entries;
            }
            for (int i = 0; i < selected.Count; i++) {
                if (selected[i].CanExport && string.Equals(selected[i].Key, group.Key, StringComparison.Ordinal)) {
                    candidates.Add(selected[i]);
                }
            }
            return candidates;
        }

        /// <summary>
        /// Asks for target and options, exports and records, logs the counts, then offers to open
        /// the target folder. The folder is reread afterwards whatever the answer, so new export
        /// and done states show.
        /// </summary>
        private void ExportSelected() {
            CatalogGroup group = SelectedGroup();
            List<CatalogEntry> candidates = ExportCandidates();
            if (group == null || candidates.Count == 0 || catalog == null) {
                return;
            }
            ExportResult result;
            string journalError;
            using (ExportDialog dialog = new ExportDialog(group.Label, group.Key, candidates.Count)) {
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                result = AccountExporter.ExportAndRecord(catalog, candidates, group.Key, dialog.TargetRoot, dialog.MarkDone, out journalError);
            }
            Log("event=print-ready-overview-export account=" + group.Key
                + " copied=" + result.Copied.Count
                + " alreadyThere=" + result.AlreadyThere.Count
                + " notOverwritten=" + result.NotOverwritten.Count
                + " failed=" + result.Failed.Count
                + " refused=" + result.Refused.Count
                + " target=" + result.TargetFolder
                + (journalError.Length > 0 ? " journalError=" + journalError : string.Empty) + ".");
            // A warning icon appears when any file failed or was not overwritten. For example, 2
            // failed plus 0 not overwritten gives a warning.
            MessageBoxIcon icon = result.Failed.Count + result.NotOverwritten.Count > 0
                ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
            if (MessageBox.Show(this, DescribeExport(result, journalError), WindowTitle,
                    MessageBoxButtons.YesNo, icon) == DialogResult.Yes) {
                TryStart(new ProcessStartInfo("explorer.exe", "\"" + result.TargetFolder + "\"") {
                    UseShellExecute = true
                });
            }
            StartRefresh();
        }

        /// <summary>
        /// Always reports the copy count, then adds only the non-zero counts. Three copied and one
        /// already present give "3 Dateien wurden kopiert nach:", the folder, and then "1 lagen
        /// dort bereits unverändert vor."
        /// </summary>
        private static string DescribeExport(ExportResult result, string journalError) {
            string text = (result.Copied.Count == 1
                    ? "1 Datei wurde" : result.Copied.Count + " Dateien wurden")
                + " kopiert nach:" + Environment.NewLine + result.TargetFolder + Environment.NewLine;
            if (result.AlreadyThere.Count > 0) {
                text += Environment.NewLine + result.AlreadyThere.Count
                    + " lagen dort bereits unverändert vor.";
            }
            if (result.NotOverwritten.Count > 0) {
                text += Environment.NewLine + result.NotOverwritten.Count
                    + " nicht kopiert: dort liegt bereits eine andere Datei gleichen Namens."
                    + " Sie wurde nicht überschrieben.";
            }
            if (result.Failed.Count > 0) {
                text += Environment.NewLine + result.Failed.Count + " konnten nicht kopiert werden.";
            }
            if (journalError.Length > 0) {
                text += Environment.NewLine + "Der Export konnte in der Übersicht nicht vermerkt werden.";
            }
            return text + Environment.NewLine + Environment.NewLine + "Ordner jetzt öffnen?";
        }

        /// <summary>
        /// On failure the user sees a warning and no reread happens, so the lists keep the old
        /// states; on success the folder is reread to show the new marks.
        /// </summary>
        private void MarkSelected(bool done) {
            List<CatalogEntry> entries = SelectedEntries();
            if (catalog == null || entries.Count == 0) {
                return;
            }
            int marked;
            string detail;
            if (!DoneMarking.TryMark(catalog, entries, done, out marked, out detail)) {
                Log("event=print-ready-overview-mark-failed action=" + (done ? "done" : "unmarked")
                    + " message=" + detail + ".");
                MessageBox.Show(this,
                    "Die Markierung konnte nicht gespeichert werden. Die Liste der erledigten Dateien"
                        + " ist gerade gesperrt oder nicht erreichbar." + Environment.NewLine
                        + Environment.NewLine + "Bitte versuchen Sie es gleich noch einmal.",
                    WindowTitle, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            Log("event=print-ready-overview-mark action=" + (done ? "done" : "unmarked")
                + " count=" + marked + ".");
            StartRefresh();
        }

        /// <summary>
        /// Enter opens the selected files, and Ctrl+A selects every row now in the list.
        /// </summary>
        private void OnFileListKeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                OpenSelectedFiles();
                e.Handled = true;
            } else if (e.KeyCode == Keys.A && e.Control) {
                for (int i = 0; i < fileList.Items.Count; i++) {
                    fileList.Items[i].Selected = true;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// F5 works anywhere in the window, because KeyPreview lets the form see keys first.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.F5) {
                StartRefresh();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl+F jumps to the name box. Enter there searches at once, without waiting for the
        /// delay. Escape with text clears it and, through StartSearch, the hits; Escape in an empty
        /// box falls through to CancelButton and closes the window.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == (Keys.F | Keys.Control)) {
                nameSearchBox.Focus();
                nameSearchBox.SelectAll();
                return true;
            }
            if (nameSearchBox.Focused && keyData == Keys.Enter) {
                StartSearch();
                return true;
            }
            if (nameSearchBox.Focused && keyData == Keys.Escape && nameSearchBox.TextLength > 0) {
                nameSearchBox.Clear();
                StartSearch();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// More than five files need a confirmation. A missing file stops the loop and rereads the
        /// folder, and a failed start stops it too; files opened before the stop stay open.
        /// </summary>
        private void OpenSelectedFiles() {
            List<CatalogEntry> selected = SelectedEntries();
            if (selected.Count == 0) {
                return;
            }
            if (selected.Count > 5 && MessageBox.Show(this,
                    selected.Count + " Dateien öffnen?", WindowTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return;
            }
            for (int i = 0; i < selected.Count; i++) {
                if (!File.Exists(selected[i].PdfPath)) {
                    MessageBox.Show(this, "Die Datei ist nicht mehr vorhanden:" + Environment.NewLine
                        + selected[i].FileName, WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    StartRefresh();
                    return;
                }
                if (!TryStart(new ProcessStartInfo(selected[i].PdfPath) { UseShellExecute = true })) {
                    MessageBox.Show(this, "Die Datei konnte nicht geöffnet werden. Ist ein Programm für"
                        + " PDF-Dateien eingerichtet?" + Environment.NewLine + selected[i].FileName,
                        WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Log("event=print-ready-overview-open file=" + selected[i].FileName + ".");
            }
        }

        /// <summary>
        /// When the first selected file exists, Explorer opens with that file selected. Otherwise
        /// it shows the print-ready folder, or the reply folder when that folder is missing.
        /// </summary>
        private void OpenFolder() {
            List<CatalogEntry> selected = SelectedEntries();
            string printDir = Path.Combine(handoff.ReplyFolder, "print-ready");
            if (selected.Count > 0 && File.Exists(selected[0].PdfPath)) {
                TryStart(new ProcessStartInfo("explorer.exe", "/select,\"" + selected[0].PdfPath + "\"") {
                    UseShellExecute = true
                });
                return;
            }
            TryStart(new ProcessStartInfo("explorer.exe",
                "\"" + (Directory.Exists(printDir) ? printDir : handoff.ReplyFolder) + "\"") {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Returns false instead of throwing, and logs the reason. Under Mono,
        /// "/select,\"C:\\a\\b.pdf\"" loses its first eight characters ("/select,") and its quotes,
        /// and the directory of that path is handed to xdg-open.
        /// </summary>
        private bool TryStart(ProcessStartInfo startInfo) {
            try {
                // Mono's shell execute runs a document as a program, and there is no explorer.exe:
                // xdg-open hands the document, or the folder Explorer would show, to the desktop.
                if (DetachedProcessLauncher.IsMono()) {
                    string target = startInfo.FileName != "explorer.exe" ? startInfo.FileName
                        : startInfo.Arguments.StartsWith("/select,", StringComparison.Ordinal)
                            ? Path.GetDirectoryName(startInfo.Arguments.Substring(8).Trim('"')) : startInfo.Arguments.Trim('"');
                    using (Process opener = Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false })) {
                        // xdg-open gives up at once when nothing opens the file; a viewer it starts keeps it running.
                        if (opener.WaitForExit(1500) && opener.ExitCode != 0) {
                            throw new InvalidOperationException("xdg-open exit code " + opener.ExitCode);
                        }
                    }
                    return true;
                }
                // Only the Process object is disposed; the started program keeps running.
                using (Process.Start(startInfo)) {
                }
                return true;
            } catch (Exception ex) {
                Log("event=print-ready-overview-start-failed message=" + ex.Message + ".");
                return false;
            }
        }

        /// <summary>
        /// Logging never breaks an action: a null logger is skipped, and logger exceptions are
        /// swallowed.
        /// </summary>
        private void Log(string message) {
            try {
                if (logger != null) {
                    logger.Info(message);
                }
            } catch (Exception) {
            }
        }

        protected override void Dispose(bool disposing) {
            // The workers and the timer go with the window.
            if (disposing) {
                worker.Dispose();
                searchWorker.Dispose();
                searchDelay.Dispose();
            }
            base.Dispose(disposing);
            // Released after the lists that show them are gone.
            if (disposing && boldGroupFont != null) {
                boldGroupFont.Dispose();
            }
            if (disposing && boldFileFont != null) {
                boldFileFont.Dispose();
            }
        }

        /// <summary>
        /// Carries one search from the UI thread to the worker and back: the worker fills Hits, and
        /// the completion handler compares Catalog and Query with the current state.
        /// </summary>
        private sealed class SearchRequest {
            public SearchRequest(PrintReadyCatalog catalog, string query) {
                Catalog = catalog;
                Query = query;
            }
            public PrintReadyCatalog Catalog { get; private set; }
            public string Query { get; private set; }
            public List<SearchHit> Hits { get; set; }
        }

        /// <summary>A group as shown by the search: the kind of document,
        /// whose members are the hits of that kind, not whole cases.</summary>
        private sealed class SearchResultGroup {
            public SearchResultGroup(string kind) {
                Kind = kind;
                Hits = new List<SearchHit>();
            }
            public string Kind { get; private set; }
            /// <summary>
            /// The prefix keeps a search key from ever equalling an account key.
            /// </summary>
            public string Key { get { return "search:" + Kind; } }
            public List<SearchHit> Hits { get; private set; }
            /// <summary>
            /// Counts every open hit; unlike the account view, there is no dash for entries that
            /// cannot be marked.
            /// </summary>
            public int OpenCount {
                get {
                    int open = 0;
                    for (int i = 0; i < Hits.Count; i++) {
                        if (Hits[i].Entry.IsOpen) {
                            open++;
                        }
                    }
                    return open;
                }
            }
            /// <summary>
            /// Uses the form's highlight list, so bold kinds match the bold rows in the file list.
            /// </summary>
            public bool ContainsHighlighted(PrintReadyOverviewForm form) {
                for (int i = 0; i < Hits.Count; i++) {
                    if (form.IsHighlighted(Hits[i].Entry)) {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
