using PriveVel.Core;

namespace PriveVel.Desktop;

/// <summary>
/// The main window: share this screen through an invitation, or connect to a host with one.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly ComboBox _modeBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new(100, 25, 150, 24) };
    private readonly TextBox _hostBox = new() { Text = "localhost", Bounds = new(100, 55, 200, 24) };
    private readonly NumericUpDown _portBox = new() { Maximum = 65_535, Bounds = new(370, 55, 90, 24) };
    private readonly Button _shareButton = new() { Text = "Share screen", Bounds = new(100, 85, 130, 28) };
    private readonly TextBox _invitationOutBox = new() { ReadOnly = true, Bounds = new(100, 120, 440, 24) };
    private readonly Label _hostStatus = new() { Text = "Not sharing.", Bounds = new(10, 150, 530, 36) };
    private readonly TextBox _invitationInBox = new() { Bounds = new(100, 25, 440, 24) };
    private readonly TextBox _nameBox = new() { Text = Environment.UserName, Bounds = new(100, 55, 200, 24) };
    private readonly Button _connectButton = new() { Text = "Connect", Bounds = new(100, 85, 130, 28) };
    private readonly Label _viewerStatus = new() { Bounds = new(10, 120, 530, 36) };
    private CancellationTokenSource? _sharing;
    private HostSession? _session;

    public MainForm()
    {
        Text = "PriveVel";
        ClientSize = new Size(570, 380);
        _modeBox.Items.AddRange(["Direct", "TCP relay", "Hosted relay"]);
        _modeBox.SelectedIndex = 0;
        var host = new GroupBox { Text = "Share this screen", Bounds = new(10, 10, 550, 195) };
        host.Controls.AddRange([
            Caption("Meet by", 28), _modeBox,
            Caption("Address", 58), _hostBox,
            new Label { Text = "Port", Bounds = new(320, 58, 45, 20) }, _portBox,
            _shareButton,
            Caption("Invitation", 123), _invitationOutBox,
            _hostStatus]);
        var viewer = new GroupBox { Text = "View a shared screen", Bounds = new(10, 215, 550, 160) };
        viewer.Controls.AddRange([
            Caption("Invitation", 28), _invitationInBox,
            Caption("Your name", 58), _nameBox,
            _connectButton,
            _viewerStatus]);
        Controls.AddRange([host, viewer]);
        _shareButton.Click += OnShareClick;
        _connectButton.Click += OnConnectClick;
    }

    private static Label Caption(string text, int top) => new() { Text = text, Bounds = new(10, top, 88, 20) };

    private async void OnShareClick(object? sender, EventArgs e)
    {
        if (_sharing is not null)
        {
            if (_session is not null) await _session.StopAsync();
            _sharing.Cancel();
            return;
        }

        _sharing = new CancellationTokenSource();
        _shareButton.Text = "Stop sharing";
        try
        {
            _hostStatus.Text = "Starting…";
            using var listener = await SharingListener.StartAsync(
                (MeetingMode)_modeBox.SelectedIndex, _hostBox.Text.Trim(), (int)_portBox.Value, _sharing.Token);
            _invitationOutBox.Text = listener.Invitation.ToString();
            _hostStatus.Text = "Waiting for a viewer. Give them the invitation above.";
            var peer = await listener.AcceptAsync(_sharing.Token);
            var answer = MessageBox.Show(
                this,
                $"{peer.RemoteName} wants to see your screen.\n\nYes: allow control\nNo: view only\nCancel: deny",
                "PriveVel",
                MessageBoxButtons.YesNoCancel);
            if (answer == DialogResult.Cancel)
            {
                await peer.SendJsonAsync(PacketType.Denied, new ApprovalMessage(false, "The host denied the request."));
                await peer.DisposeAsync();
                _hostStatus.Text = $"Denied {peer.RemoteName}. Sharing ended.";
                return;
            }

            var canControl = answer == DialogResult.Yes;
            await peer.SendJsonAsync(PacketType.Approved, new ApprovalMessage(
                canControl, canControl ? "You may control the host's screen." : "View only."));
            _hostStatus.Text = $"{peer.RemoteName} is connected, {(canControl ? "with control" : "view only")}.";
            _session = new HostSession(peer, canControl);
            _hostStatus.Text = await _session.RunAsync();
        }
        catch (Exception exception)
        {
            _hostStatus.Text = _sharing.IsCancellationRequested ? "Sharing stopped." : exception.Message;
        }
        finally
        {
            _session = null;
            _sharing = null;
            _invitationOutBox.Text = "";
            _shareButton.Text = "Share screen";
        }
    }

    private async void OnConnectClick(object? sender, EventArgs e)
    {
        _connectButton.Enabled = false;
        try
        {
            var invitation = ConnectionInvitation.Parse(_invitationInBox.Text);
            _viewerStatus.Text = "Waiting for the host to approve…";
            var (peer, approval) = await SessionConnector.ConnectAsync(invitation, _nameBox.Text.Trim(), CancellationToken.None);
            _viewerStatus.Text = "Connected.";
            var viewer = new ViewerForm(peer, approval);
            viewer.FormClosed += (_, _) => _viewerStatus.Text = "The session ended.";
            viewer.Show(this);
        }
        catch (Exception exception)
        {
            _viewerStatus.Text = exception.Message;
        }
        finally
        {
            _connectButton.Enabled = true;
        }
    }
}
