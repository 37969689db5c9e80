using MessageBox = System.Windows.MessageBox;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using DallaTra.Core;

namespace DallaTra.App;

public partial class MainWindow : Window
{
    private readonly DeviceIdentity _identity = DeviceIdentity.LoadOrCreate(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaTra", "default", "device.json"));
    private readonly SignalingClient _signaling = new();
    private readonly RemoteClientService _remoteClients = new();
    private string? _accessUsername;
    private SessionControlWindow? _session;
    private string? _sessionId;

    public MainWindow()
    {
        InitializeComponent();
        AddressText.Text = _identity.FormattedAddress;
        // Signaling events arrive off the UI thread.
        _signaling.ConnectionChanged += (connected, reason) => Dispatcher.BeginInvoke(() => ShowConnection(connected, reason));
        _signaling.MessageReceived += message => Dispatcher.BeginInvoke(() => OnMessage(message));
        Loaded += async (_, _) => await Task.WhenAll(
            _signaling.ConnectAsync(SignalingEndpoint(), _identity, Environment.MachineName, Assembly.GetExecutingAssembly().GetName().Version?.ToString()),
            RefreshAsync());
        Closed += async (_, _) => { _session?.Close(); await _signaling.DisposeAsync(); };
    }

    /// <summary>The /ws address on the host of DALLATRA_SERVER: ws for http, wss for https.</summary>
    private static Uri SignalingEndpoint()
    {
        var server = new Uri(Environment.GetEnvironmentVariable("DALLATRA_SERVER") ?? "https://api.example");
        return new UriBuilder(server) { Scheme = server.Scheme == "https" ? "wss" : "ws", Path = "/ws" }.Uri;
    }

    /// <summary>
    /// The receive loop ends with a disconnect that has no reason, so an earlier reason stays shown.
    /// </summary>
    private void ShowConnection(bool connected, string? reason)
    {
        if (!connected && reason is null && StatusText.Text.StartsWith("Desconectado")) return;
        StatusText.Text = connected ? "Conectado ao servidor." : $"Desconectado do servidor. {reason}".TrimEnd();
    }

    private async void CredentialsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CredentialDialog(_accessUsername!) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _accessUsername = dialog.AccessUsername;
        try { await _signaling.SendAsync(new SignalingMessage { Type = "access_credentials", AccessUsername = dialog.AccessUsername, AccessPassword = dialog.AccessPassword }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "DallaTra", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_remoteClients.IsLoggedIn) await RefreshAsync(_remoteClients.LogoutAsync);
        else if (new AppLoginDialog(_remoteClients) { Owner = this }.ShowDialog() == true) await RefreshAsync();
    }

    private async void NewDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (new DeviceRegistrationDialog(_remoteClients) { Owner = this }.ShowDialog() == true) await RefreshAsync();
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (ClientList.SelectedItem is RemoteClient client) await RefreshAsync(() => _remoteClients.DeleteAsync(client.Id));
    }

    /// <summary>
    /// Runs an account action, then shows the account and its saved devices. Errors, an expired
    /// session among them, are shown with their message.
    /// </summary>
    private async Task RefreshAsync(Func<Task>? action = null)
    {
        MessageText.Text = "";
        try
        {
            if (action != null) await action();
            if (_remoteClients.IsLoggedIn) ClientList.ItemsSource = await _remoteClients.ListAsync();
        }
        catch (Exception ex) { MessageText.Text = ex.Message; }
        var loggedIn = _remoteClients.IsLoggedIn;
        if (!loggedIn) ClientList.ItemsSource = null;
        AccountText.Text = loggedIn ? _remoteClients.DisplayName : "Nenhuma conta conectada";
        AccountButton.Content = loggedIn ? "Sair" : "Entrar";
        NewDeviceButton.IsEnabled = RemoveButton.IsEnabled = loggedIn;
    }

    private void OnMessage(SignalingMessage message)
    {
        if (message.Type == "error") { StatusText.Text = message.Reason; return; }
        if (message.Type == "session_request") { AnswerSessionRequest(message); return; }
        // Messages of another session id are ignored.
        if (_session is null || message.SessionId != _sessionId) return;
        switch (message.Type)
        {
            case "media_request": _session.RequestMedia(message.MediaKind!); break;
            case "recording_response": _session.HandleRecordingResponse(message.Enabled == true); break;
            case "media_status" when message.MediaKind == "recording": _session.SetRecording(message.Enabled == true); break;
            case "media_status": _session.SetPeerMediaStatus(message.MediaKind!, message.Enabled == true); break;
            case "input": ApplyInput(message); break;
            case "session_end": _session.Close(); break;
        }
    }

    /// <summary>
    /// Accepts without asking when the technician gave this device's access credentials; one
    /// session at a time.
    /// </summary>
    private async void AnswerSessionRequest(SignalingMessage request)
    {
        var accepted = _session is null && (request.Unattended == true || MessageBox.Show(
            $"{request.RequesterName} ({request.RequesterAddress}) quer acessar este computador. Deseja permitir?",
            "Privacidade — DallaTra", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);
        try { await _signaling.SendAsync(new SignalingMessage { Type = "session_response", SessionId = request.SessionId, Enabled = accepted }); }
        catch (Exception ex) { StatusText.Text = ex.Message; return; }
        if (!accepted) return;

        var sessionId = request.SessionId!;
        var session = new SessionControlWindow(_signaling, sessionId);
        var capture = new CancellationTokenSource();
        session.Closed += (_, _) => { capture.Cancel(); _session = null; _sessionId = null; };
        _session = session;
        _sessionId = sessionId;
        session.Show();
        _ = Task.Run(() => CaptureScreenAsync(session, sessionId, capture.Token));
    }

    /// <summary>
    /// Sends the primary screen as JPEG about four times a second, the rate at which the session
    /// window records it.
    /// </summary>
    private async Task CaptureScreenAsync(SessionControlWindow session, string sessionId, CancellationToken token)
    {
        var bounds = Screen.PrimaryScreen!.Bounds;
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using var graphics = Graphics.FromImage(bitmap);
        while (!token.IsCancellationRequested)
        {
            graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Jpeg);
            var jpeg = stream.ToArray();
            // A failed send skips this frame; the local recording still gets it.
            try { await _signaling.SendFrameAsync(sessionId, jpeg); } catch { }
            session.RecordFrame(jpeg);
            try { await Task.Delay(250, token); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>Applies the technician's mouse and keyboard input on this computer.</summary>
    private static void ApplyInput(SignalingMessage input)
    {
        var bounds = Screen.PrimaryScreen!.Bounds;
        if (input.InputKind is "move" or "button" && input.X is { } x && input.Y is { } y)
            SetCursorPos(bounds.Left + (int)(x * bounds.Width), bounds.Top + (int)(y * bounds.Height));
        // Each button's up flag is twice its down flag.
        var buttonDown = input.Button switch { "left" => 0x0002u, "right" => 0x0008u, "middle" => 0x0020u, _ => 0u };
        if (input.InputKind == "button" && buttonDown != 0) mouse_event(input.IsDown == true ? buttonDown : buttonDown * 2, 0, 0, 0, 0);
        if (input.InputKind == "wheel") mouse_event(0x0800, 0, 0, input.WheelDelta ?? 0, 0);
        if (input.InputKind == "key" && input.KeyCode is { } key) keybd_event((byte)key, 0, input.IsDown == true ? 0u : 0x0002u, 0);
    }

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, nint extraInfo);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nint extraInfo);
}
