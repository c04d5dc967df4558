using PriveVel.Core;

namespace PriveVel.Desktop;

/// <summary>
/// Shows the host's screen scaled to the window and, with control, turns mouse and keys over the
/// picture into input commands.
/// </summary>
internal sealed class ViewerForm : Form
{
    private readonly ViewerSession _session;
    private readonly bool _canControl;
    private Bitmap? _image;
    private bool _closing;

    public ViewerForm(SecurePeer peer, ApprovalMessage approval)
    {
        _session = new ViewerSession(peer);
        _canControl = approval.CanControl;
        Text = "PriveVel viewer: " + (approval.Message.Length > 0 ? approval.Message : approval.CanControl ? "control" : "view only");
        ClientSize = new Size(1024, 640);
        DoubleBuffered = true;
        BackColor = Color.Black;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        string message;
        try
        {
            message = await _session.RunAsync(image =>
            {
                _image?.Dispose();
                _image = image;
                Invalidate();
            });
        }
        catch (Exception exception)
        {
            message = exception.Message;
        }

        if (_closing) return;
        MessageBox.Show(this, message, Text);
        Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_image is not null) e.Graphics.DrawImage(_image, ClientRectangle);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Send("move", e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Send("move", e);
        Send("down", e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Send("up", e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Send(new InputCommand("wheel", Value: e.Delta));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        Send(new InputCommand("keyDown", Value: (int)e.KeyCode));
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        Send(new InputCommand("keyUp", Value: (int)e.KeyCode));
        e.Handled = true;
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        Send(new InputCommand("releaseAll"));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (_closing) return;
        _closing = true;
        _ = _session.StopAsync();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _image?.Dispose();
    }

    private void Send(string kind, MouseEventArgs e)
    {
        var button = e.Button switch
        {
            MouseButtons.Left => 0,
            MouseButtons.Right => 1,
            MouseButtons.Middle => 2,
            _ => -1
        };
        if (kind != "move" && button < 0) return;
        Send(new InputCommand(
            kind,
            Math.Max(0, Math.Min(1, e.X / (double)Math.Max(1, ClientSize.Width - 1))),
            Math.Max(0, Math.Min(1, e.Y / (double)Math.Max(1, ClientSize.Height - 1))),
            button));
    }

    private void Send(InputCommand command)
    {
        if (_canControl) _session.Input.TryWrite(command);
    }
}
