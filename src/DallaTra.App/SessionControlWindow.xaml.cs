/*
 * Drives the small control panel the user sees during a technician session. It shares the
 * microphone and camera through a MediaSessionService, shows the technician's camera beside the
 * user's own preview, and records incoming JPEG frames into an AVI file. Each sharing change is
 * reported to the technician as a media_status message over the shared SignalingClient. Recording
 * needs the technician's consent: a recording_request goes out, HandleRecordingResponse starts
 * recording if allowed, and RecordFrame then appends frames under a lock that StopRecording also
 * takes. Closing the window stops any recording, unhooks every event, disposes the media service
 * and sends session_end unless the end button already sent it.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using DallaTra.Core;
using OpenCvSharp;

namespace DallaTra.App;

public partial class SessionControlWindow : System.Windows.Window
{
    private readonly SignalingClient _signaling;
    private readonly MediaSessionService _media;
    private readonly string _sessionId;
    /// <summary>
    /// These flags mirror what is currently shared, so each toggle knows which way to switch and
    /// which button text to show.
    /// </summary>
    private bool _microphone;
    private bool _camera;
    private bool _ending;
    private bool _recording;
    private bool _recordingRequested;
    /// <summary>
    /// Created lazily by RecordFrame from the first frame that decodes, because the frame size is
    /// only known then.
    /// </summary>
    private VideoWriter? _recorder;
    private string? _recordingPath;
    private DateTime _recordingStartedAt;
    private readonly object _recordingLock = new();
    private readonly System.Windows.Threading.DispatcherTimer _recordingTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public SessionControlWindow(SignalingClient signaling, string sessionId)
    {
        InitializeComponent();
        _signaling = signaling; _sessionId = sessionId; _media = new MediaSessionService(signaling);
        _media.MediaError += OnMediaError;
        _media.CameraFrameCaptured += OnLocalCameraFrame;
        _signaling.MediaReceived += OnMediaReceived;
        // Placed 16 px from the top-right corner of the work area; this runs on Loaded because
        // ActualWidth is only known after layout.
        Loaded += (_, _) => { Left = SystemParameters.WorkArea.Right - ActualWidth - 16; Top = 16; };
        Closed += OnClosed;
        // Shows the time elapsed since recording started; for example, 75 seconds gives
        // "00:01:15". The colons are escaped because TimeSpan custom formats require it.
        _recordingTimer.Tick += (_, _) => RecordingTimeText.Text = (DateTime.Now - _recordingStartedAt).ToString(@"hh\:mm\:ss");
    }

    public void RequestMedia(string kind)
    {
        // Each kind acts only when it is not already shared and the user answers Yes; Confirm
        // defaults to No, so dismissing the prompt declines.
        if (kind == "microphone" && !_microphone && Confirm("O técnico solicitou acesso ao microfone. Deseja compartilhar o áudio?"))
            ToggleMicrophone();
        // Not awaited; ToggleCameraAsync catches and reports its own failures.
        if (kind == "camera" && !_camera && Confirm("O técnico solicitou acesso à câmera. Deseja compartilhar a imagem?"))
            _ = ToggleCameraAsync();
    }

    public void SetRecording(bool enabled)
    {
        // While a local recording runs, the badge and timer belong to it, so status from the other
        // side is ignored until it stops.
        if (_recording) return;
        RecordingBadge.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        if (enabled)
        {
            _recordingStartedAt = DateTime.Now;
            RecordingTimeText.Text = "00:00:00";
            _recordingTimer.Start();
        }
        else _recordingTimer.Stop();
    }

    public void HandleRecordingResponse(bool allowed)
    {
        // Clears the pending state set by RecordButton_Click so the button works again whatever
        // the answer.
        _recordingRequested = false;
        RecordButton.IsEnabled = true;
        if (allowed) StartRecording();
        else
        {
            RecordButton.Content = "Gravar tela";
            System.Windows.MessageBox.Show("O técnico não autorizou a gravação.", "DallaTra", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    public void RecordFrame(byte[] jpeg)
    {
        // The lock keeps StopRecording from releasing the writer while a frame is being written.
        lock (_recordingLock)
        {
            // Frames that arrive before StartRecording or after StopRecording are dropped.
            if (!_recording || string.IsNullOrWhiteSpace(_recordingPath)) return;
            using var image = Cv2.ImDecode(jpeg, ImreadModes.Color);
            // Bytes that do not decode to an image are skipped, so they never create or feed the
            // writer.
            if (image.Empty()) return;
            // The writer records MJPG at 4 frames per second, and its size is taken from this
            // first frame.
            _recorder ??= new VideoWriter(_recordingPath, FourCC.MJPG, 4, image.Size(), true);
            // If the file cannot be opened, recording stops on the UI thread via BeginInvoke; this
            // runs inside the lock, and a blocking Invoke could wait on a UI thread that is itself
            // waiting for the lock in StopRecording. Clearing the flag here keeps later frames from
            // retrying the writer; the technician is told recording stopped.
            if (!_recorder.IsOpened())
            {
                _recorder.Dispose();
                _recorder = null;
                _recording = false;
                Dispatcher.BeginInvoke(() => { StopRecording(true); _ = SendStatus("recording", false); });
                return;
            }
            _recorder.Write(image);
        }
    }

    public void SetPeerMediaStatus(string kind, bool enabled)
    {
        // Only switching the camera off is handled here; the image reappears when camera frames
        // arrive in OnMediaReceived.
        if (kind == "camera" && !enabled)
        {
            TechnicianCameraImage.Source = null;
            TechnicianCameraPlaceholder.Visibility = Visibility.Visible;
        }
    }

    private bool Confirm(string text) =>
        System.Windows.MessageBox.Show(text, "Privacidade — DallaTra", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    private void MicrophoneButton_Click(object sender, RoutedEventArgs e) => ToggleMicrophone();
    private async void CameraButton_Click(object sender, RoutedEventArgs e) => await ToggleCameraAsync();
    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click stops a running recording. A failed status send is ignored because the
        // local stop has already happened.
        if (_recording) { StopRecording(true); try { await SendStatus("recording", false); } catch {} return; }
        // Stops duplicate requests while the technician has not yet answered.
        if (_recordingRequested) return;
        _recordingRequested = true;
        RecordButton.IsEnabled = false;
        RecordButton.Content = "Aguardando técnico...";
        try { await _signaling.SendAsync(new SignalingMessage { Type = "recording_request", SessionId = _sessionId }); }
        catch (Exception ex)
        {
            // An unsent request is not pending, so the user can ask again.
            _recordingRequested = false; RecordButton.IsEnabled = true; RecordButton.Content = "Gravar tela";
            System.Windows.MessageBox.Show("Não foi possível solicitar a gravação: " + ex.Message, "DallaTra");
        }
    }

    /// <summary>
    /// Only sets the path and the flags; the file itself is opened when RecordFrame creates the
    /// writer.
    /// </summary>
    private void StartRecording()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "DallaTra");
        Directory.CreateDirectory(folder);
        // The file name carries the local start time to the second.
        _recordingPath = Path.Combine(folder, $"Sessao-{DateTime.Now:yyyyMMdd-HHmmss}.avi");
        _recording = true;
        _recordingStartedAt = DateTime.Now;
        RecordingTimeText.Text = "00:00:00";
        RecordingBadge.Visibility = Visibility.Visible;
        RecordButton.Content = "Parar gravação";
        _recordingTimer.Start();
    }

    private void StopRecording(bool notify)
    {
        lock (_recordingLock)
        {
            // Clearing the flag inside the lock makes any later RecordFrame call return before
            // touching the writer.
            _recording = false;
            _recorder?.Release();
            _recorder?.Dispose();
            _recorder = null;
        }
        _recordingTimer.Stop();
        RecordingBadge.Visibility = Visibility.Collapsed;
        RecordButton.Content = "Gravar tela";
        if (!notify) return;
        // Success is judged by a non-empty file, since a writer that never received a frame leaves
        // no usable file.
        if (!string.IsNullOrWhiteSpace(_recordingPath) && File.Exists(_recordingPath) && new FileInfo(_recordingPath).Length > 0)
            System.Windows.MessageBox.Show("Gravação salva com sucesso em:\n" + _recordingPath, "DallaTra", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            System.Windows.MessageBox.Show("Nenhum quadro foi gravado. O arquivo não pôde ser criado.", "DallaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ToggleMicrophone()
    {
        // The flag is flipped before starting, so a failure resets it to false. The status send is
        // not awaited, so its errors do not reach this catch.
        try { _microphone = !_microphone; if (_microphone) _media.StartMicrophone(_sessionId); else _media.StopMicrophone(); MicrophoneButton.Content = _microphone ? "Parar microfone" : "Compartilhar microfone"; _ = SendStatus("microphone", _microphone); }
        catch (Exception ex) { _microphone = false; System.Windows.MessageBox.Show("Não foi possível acessar o microfone: " + ex.Message, "DallaTra"); }
    }

    private async Task ToggleCameraAsync()
    {
        // Disabled for the whole toggle so that a second click cannot overlap a camera open that
        // is still in progress.
        CameraButton.IsEnabled = false;
        try
        {
            if (_camera)
            {
                _media.StopCamera(); _camera = false;
                ClientCameraImage.Source = null; ClientCameraPlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                CameraButton.Content = "Abrindo câmera...";
                // _camera becomes true only after the camera has opened, so a failure leaves it
                // false.
                await _media.StartCameraAsync(_sessionId); _camera = true;
            }
            CameraButton.Content = _camera ? "Parar câmera" : "Compartilhar câmera";
            await SendStatus("camera", _camera);
        }
        catch (Exception ex)
        {
            // On any failure the camera is stopped and, if the server can still be reached, the
            // technician is told it is off, so both sides show the camera as not shared.
            _media.StopCamera(); _camera = false; CameraButton.Content = "Compartilhar câmera";
            try { await SendStatus("camera", false); } catch {}
            System.Windows.MessageBox.Show("Não foi possível acessar a câmera: " + ex.Message + "\n\nVerifique Configurações > Áudio e vídeo.", "DallaTra");
        }
        finally { CameraButton.IsEnabled = true; }
    }

    private Task SendStatus(string kind, bool enabled) => _signaling.SendAsync(new SignalingMessage { Type = "media_status", SessionId = _sessionId, MediaKind = kind, Enabled = enabled });

    private void OnMediaReceived(string session, string kind, byte[] data)
    {
        // Media tagged with another session id is ignored.
        if (session != _sessionId) return;
        // Audio is played on the calling thread; camera frames are moved to the UI thread because
        // they update controls.
        if (kind == "audio") _media.PlayAudio(data);
        else if (kind == "camera") Dispatcher.Invoke(() => { TechnicianCameraImage.Source = DecodeImage(data); TechnicianCameraPlaceholder.Visibility = Visibility.Collapsed; });
    }
    private void OnLocalCameraFrame(byte[] data) => Dispatcher.Invoke(() => { ClientCameraImage.Source = DecodeImage(data); ClientCameraPlaceholder.Visibility = Visibility.Collapsed; });
    private static BitmapImage DecodeImage(byte[] data)
    {
        using var stream = new MemoryStream(data);
        // OnLoad decodes the whole stream in EndInit, so disposing the stream afterwards is fine,
        // and Freeze lets the bitmap be used across threads.
        var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze(); return bitmap;
    }
    /// <summary>
    /// _ending stops OnClosed from sending a second session_end; send failures are ignored so the
    /// window always closes.
    /// </summary>
    private async void EndButton_Click(object sender, RoutedEventArgs e) { _ending = true; try { await _signaling.SendAsync(new SignalingMessage { Type = "session_end", SessionId = _sessionId }); } catch {} Close(); }
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMediaError(string error) => Dispatcher.Invoke(() => System.Windows.MessageBox.Show(error, "DallaTra", MessageBoxButton.OK, MessageBoxImage.Warning));
    private void OnClosed(object? sender, EventArgs e)
    {
        // Stops without the message box, because the window is already closing.
        if (_recording) StopRecording(false);
        _signaling.MediaReceived -= OnMediaReceived;
        _media.MediaError -= OnMediaError;
        _media.CameraFrameCaptured -= OnLocalCameraFrame;
        _media.Dispose();
        if (!_ending) _ = _signaling.SendAsync(new SignalingMessage { Type = "session_end", SessionId = _sessionId });
    }
}
