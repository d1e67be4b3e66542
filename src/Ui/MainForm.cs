/*
 * The constructor builds the layout and links UI events to the current RemoteViewSession in
 * _session, and session events back to controls. Most session events update controls through Ui().
 * The host-info handlers only store strings, which a 2-second timer later shows. Connecting always
 * disposes the previous session first. Disconnecting clears _session before awaiting disposal, so
 * the many ?. calls then do nothing. Mouse positions on the zoomed screen image become fractions
 * of the drawn picture, and are sent as input messages together with key codes.
 */
using System.Collections.Specialized;
using System.IO;
using HostAgent.Service;
using HostAgent.Settings;
using HostAgent.Webrtc;
using SIPSorcery.Net;

namespace HostAgent.Ui;

/// <summary>The program's window: connects to a remote machine and shows its screen, with chat,
/// clipboard and file transfer, the service buttons and the update offer.</summary>
public sealed class MainForm : Form
{
    internal readonly TextBox Server = new() { Width = 220, Text = "ws://127.0.0.1:8080/" };
    internal readonly TextBox Machine = new() { Width = 110 };
    internal readonly TextBox Password = new() { Width = 110, UseSystemPasswordChar = true };
    internal readonly Button ConnectButton = new() { Text = "Connect", AutoSize = true };
    readonly Button _disconnect = new() { Text = "Disconnect", AutoSize = true, Enabled = false };
    readonly Label _status = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// SendMouse's coordinate math assumes Zoom mode.
    /// </summary>
    internal readonly PictureBox Screen = new ScreenBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
    internal readonly ChatView Chat = new() { Dock = DockStyle.Fill };
    readonly TextBox _chatInput = new() { Dock = DockStyle.Bottom };
    readonly Label _fileStatus = new() { AutoSize = true, MaximumSize = new Size(290, 0) };
    readonly ProgressBar _fileProgress = new() { Width = 290, Height = 12 };
    readonly ComboBox _monitor = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    readonly CheckBox _mute = new() { Text = "Mute", AutoSize = true };
    readonly Label _info = new() { AutoSize = true, MaximumSize = new Size(290, 0) };
    readonly Label _service = new() { AutoSize = true };
    readonly Button _update = new() { AutoSize = true, Visible = false };
    readonly ClipboardSync _clip;
    /// <summary>
    /// A Forms timer ticks on the UI thread, so ShowInfo can set labels directly.
    /// </summary>
    readonly System.Windows.Forms.Timer _infoTimer = new() { Interval = 2000 };
    /// <summary>
    /// Null whenever not connected; handlers call it with ?. so controls do nothing without a
    /// session.
    /// </summary>
    RemoteViewSession? _session;
    /// <summary>
    /// Written directly by session event handlers, without Ui(), and read by ShowInfo on each tick.
    /// </summary>
    string _hostName = "", _hostBuild = "", _hostStat = "", _localUser = "";

    public MainForm()
    {
        Text = "DALRIVIO";
        ClientSize = new Size(1100, 700);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4), WrapContents = false };
        top.Controls.AddRange(new Control[] { new Label { Text = "Server", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, Server,
            new Label { Text = "Machine", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, Machine,
            new Label { Text = "Password", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, Password, ConnectButton, _disconnect, _status });

        var chat = new CollapsibleSection("CHAT", 300, 260);
        chat.Body.Controls.Add(Chat);
        chat.Body.Controls.Add(_chatInput);
        var sendFile = new Button { Text = "Send file...", AutoSize = true };
        var getFile = new Button { Text = "Get file", AutoSize = true };
        var install = new Button { Text = "Install service", AutoSize = true };
        var remove = new Button { Text = "Remove service", AutoSize = true };
        var side = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 310, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(4) };
        side.Controls.AddRange(new Control[] { chat, Row(sendFile, getFile), _fileStatus, _fileProgress,
            Row(new Label { Text = "Monitor", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _monitor, _mute), _info,
            Row(install, remove), _service, _update });
        // Docking lays out the last-added controls first, so Screen is added first to fill only
        // the space left by the top bar and side panel.
        Controls.Add(Screen);
        Controls.Add(side);
        Controls.Add(top);

        _clip = new ClipboardSync(this);
        _clip.LocalClipboardChanged += t => _session?.SendClipboard(t);
        _clip.LocalFilesChanged += f => _session?.SendClipboardFiles(f, true);

        ConnectButton.Click += async (_, _) => await ConnectAsync();
        _disconnect.Click += async (_, _) => await DisconnectAsync();
        _chatInput.KeyDown += (_, e) =>
        {
            // Empty input is ignored; SuppressKeyPress keeps the Enter from reaching the text box.
            if (e.KeyCode != Keys.Enter || _chatInput.Text.Length == 0) return;
            e.SuppressKeyPress = true;
            _session?.SendChat(_chatInput.Text);
            // The message is echoed locally even when there is no session to send it.
            Chat.Add(_chatInput.Text, ChatView.Kind.Me);
            _chatInput.Clear();
        };
        sendFile.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog();
            if (dlg.ShowDialog(this) == DialogResult.OK) _session?.SendFile(dlg.FileName);
        };
        getFile.Click += (_, _) => _session?.RequestDownload();
        // Clearing Items sets SelectedIndex to -1, which must not be sent.
        _monitor.SelectedIndexChanged += (_, _) => { if (_monitor.SelectedIndex >= 0) _session?.SendMonitor(_monitor.SelectedIndex); };
        _mute.CheckedChanged += (_, _) => _session?.SetAudioMuted(_mute.Checked);
        // The label is refreshed after the dialog, whatever the outcome.
        install.Click += (_, _) => { var (ok, output) = ServiceControl.Install(); MessageBox.Show(this, output, ok ? "Service installed" : "Install failed"); ShowService(); };
        remove.Click += (_, _) => { var (ok, output) = ServiceControl.Uninstall(); MessageBox.Show(this, output, ok ? "Service removed" : "Remove failed"); ShowService(); };
        _update.Click += async (_, _) =>
        {
            _update.Enabled = false;
            // Progress only changes the text while the button is disabled, so late reports cannot
            // overwrite "Update failed"; on success the application exits.
            if (await Updater.DownloadAndApplyAsync(new Progress<int>(p => { if (!_update.Enabled) _update.Text = $"Downloading update… {p}%"; }))) Application.Exit();
            else { _update.Text = "Update failed"; _update.Enabled = true; }
        };

        Screen.MouseMove += (_, e) => SendMouse(e, "move", false);
        // The button name is lowercased, e.g. MouseButtons.Left gives "left".
        Screen.MouseDown += (_, e) => SendMouse(e, e.Button.ToString().ToLowerInvariant(), true);
        Screen.MouseUp += (_, e) => SendMouse(e, e.Button.ToString().ToLowerInvariant(), false);
        Screen.KeyDown += (_, e) => SendKey(e, true);
        Screen.KeyUp += (_, e) => SendKey(e, false);

        _infoTimer.Tick += (_, _) => ShowInfo();
        _infoTimer.Start();
        Load += async (_, _) =>
        {
            ShowService();
            var v = await Updater.CheckAsync();
            // A null version means no update is offered, and the button stays hidden.
            if (v != null) { _update.Text = "Update to " + v; _update.Visible = true; }
        };
        // The clipboard sync is disposed before the session.
        FormClosing += async (_, _) => { _clip.Dispose(); await DisconnectAsync(); };
    }

    static FlowLayoutPanel Row(params Control[] c)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        p.Controls.AddRange(c);
        return p;
    }

    /// <summary>
    /// BeginInvoke queues the action on the UI thread; it is skipped when the form has no handle or
    /// is disposed, e.g. for events that arrive after closing.
    /// </summary>
    void Ui(Action a) { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }

    async Task ConnectAsync()
    {
        await DisconnectAsync();
        // An empty ICE server list is passed.
        var s = new RemoteViewSession(Server.Text.Trim(), Machine.Text.Trim(), Password.Text, new List<RTCIceServer>());
        // The mute state is applied before connecting, so the session starts with the checkbox's
        // setting.
        s.SetAudioMuted(_mute.Checked);
        s.StatusChanged += m => Ui(() => { _status.Text = m; Chat.Add(m, ChatView.Kind.Sys); });
        s.ConnectFailed += (m, _) => Ui(() => { _status.Text = m; ConnectButton.Enabled = true; _disconnect.Enabled = false; });
        // The old bitmap is disposed only after the new one is shown, so the box never paints a
        // disposed image.
        s.FrameReady += bmp => Ui(() => { var old = Screen.Image; Screen.Image = bmp; old?.Dispose(); });
        s.ChatReceived += t => Ui(() => Chat.Add(t, ChatView.Kind.Them));
        s.ClipboardReceived += t => Ui(() => _clip.SetFromRemote(t));
        s.ClipboardFilesReceived += list => Ui(() =>
        {
            var files = new StringCollection();
            files.AddRange(list.ToArray());
            // The signature of the incoming set is recorded before the clipboard changes;
            // Signature sorts paths, so the same files in any order match.
            _clip.NoteFilesSet(ClipFiles.Signature(list));
            Clipboard.SetFileDropList(files);
        });
        s.MonitorsReported += n => Ui(() =>
        {
            _monitor.Items.Clear();
            // Labels count from 1, while the index sent in SendMonitor counts from 0.
            for (int i = 0; i < n; i++) _monitor.Items.Add("Monitor " + (i + 1));
        });
        s.HostNameReported += n => _hostName = n;
        s.HostBuildReported += b => _hostBuild = b;
        s.HostStatReported += (ws, gc, enc) => _hostStat = $"ws {ws} gc {gc} enc {enc}";
        // Integer division: an idleMs of 65400 shows "user idle 65 s".
        s.LocalUserReported += (active, idleMs) => _localUser = active ? "user active" : $"user idle {idleMs / 1000} s";
        s.FileStatus += m => Ui(() => _fileStatus.Text = m);
        // ProgressBar throws outside its default 0–100 range, so values are clamped, e.g. 130
        // shows 100.
        s.FileProgress += p => Ui(() => _fileProgress.Value = Math.Max(0, Math.Min(100, p)));
        s.FileDownloaded += (temp, name) => Ui(() =>
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var dest = Path.Combine(dir, name);
            try
            {
                Directory.CreateDirectory(dir);
                // Overwrites an existing file of that name; the temp file is deleted only after
                // the copy succeeds.
                File.Copy(temp, dest, true);
                File.Delete(temp);
                _fileStatus.Text = "Saved to " + dest;
            }
            catch (Exception e) { _fileStatus.Text = "Could not save " + name + ": " + e.Message; }
        });
        // _session is set before the await, so its events and the buttons act on it while
        // connecting.
        _session = s;
        ConnectButton.Enabled = false; _disconnect.Enabled = true;
        try { await s.ConnectAsync(); }
        catch (Exception e) { _status.Text = "Connection error: " + e.Message; ConnectButton.Enabled = true; _disconnect.Enabled = false; }
    }

    async Task DisconnectAsync()
    {
        var s = _session;
        // Cleared before the await, so input and timer ticks during disposal find no session.
        _session = null;
        ConnectButton.Enabled = true; _disconnect.Enabled = false;
        // The status changes only when a session actually existed.
        if (s != null) { await s.DisposeAsync(); _status.Text = "Disconnected"; }
    }

    void SendMouse(MouseEventArgs e, string button, bool down)
    {
        // A zero-sized box would divide by zero in the scale below.
        if (_session == null || Screen.Width == 0 || Screen.Height == 0) return;
        if (down) Screen.Focus();   // a click on the screen sends the keys that follow to the remote machine
        // Zoom draws the image scaled by min(W/w, H/h) and centred: x and y are fractions across it.
        var img = Screen.Image;
        double w = img?.Width ?? Screen.Width, h = img?.Height ?? Screen.Height, k = Math.Min(Screen.Width / w, Screen.Height / h);
        // E.g. box 1000×500 and image 1920×1080: k = min(0.521, 0.463) = 0.463, drawn width 888.9,
        // margin 55.6, so X=500 gives 0.5. Clicks in the black bars clamp to 0 or 1. With no
        // image, k = 1 and x = e.X / Width.
        double x = (e.X - (Screen.Width - w * k) / 2) / (w * k), y = (e.Y - (Screen.Height - h * k) / 2) / (h * k);
        _session.SendInput(new { t = "mouse", x = Math.Max(0, Math.Min(1, x)), y = Math.Max(0, Math.Min(1, y)), button, down });
    }

    void SendKey(KeyEventArgs e, bool down)
    {
        if (_session == null) return;
        // KeyCode excludes modifier flags; Shift, Ctrl and Alt arrive as their own key events.
        _session.SendInput(new { t = "key", key = (int)e.KeyCode, down });
    }

    void ShowInfo()
    {
        var s = _session;
        if (s == null) { _info.Text = ""; return; }
        // A negative LastRttMs shows a dash instead of a number.
        _info.Text = $"{_hostName} {_hostBuild}  {_hostStat}\n{_localUser}  RTT {(s.LastRttMs < 0 ? "—" : s.LastRttMs + " ms")}  {s.ConnType()}";
    }

    /// The remote screen takes the focus and every key, so that keys go to the remote machine.
    sealed class ScreenBox : PictureBox
    {
        public ScreenBox() { SetStyle(ControlStyles.Selectable, true); TabStop = true; }
        /// <summary>
        /// Returning true makes arrows, Tab and Enter reach KeyDown instead of moving focus between
        /// controls.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;
    }

    /// <summary>
    /// IsRunning is asked only when the service is installed.
    /// </summary>
    void ShowService() =>
        _service.Text = "Service: " + (ServiceControl.IsInstalled() ? (ServiceControl.IsRunning() ? "running" : "stopped") : "not installed");
}
