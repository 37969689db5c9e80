/*
 * Captures microphone audio and camera frames and sends them through the signaling client, and
 * plays received PCM audio on a speaker. The microphone delivers 16 kHz, 16-bit mono buffers, and
 * each one is sent as "audio" media. A background loop reads camera frames, encodes them as JPEG,
 * raises CameraFrameCaptured and sends each as "camera" media. StartCameraAsync returns once the
 * first frame has been sent. Each start method does nothing while its device is already running.
 * The stop methods release and null their fields, so a later start builds fresh devices.
 */
using System.Net.WebSockets;
using NAudio.Wave;
using OpenCvSharp;

namespace DallaTra.App;

/// <summary>Captura e reproduz áudio e imagem durante uma sessão.</summary>
public sealed class MediaSessionService : IDisposable
{
    private readonly SignalingClient _signaling;
    private readonly MediaDeviceSettings _settings;
    /// <summary>
    /// These fields are created lazily: the microphone by StartMicrophone, and the speaker and its
    /// buffer together on the first PlayAudio call.
    /// </summary>
    private WaveInEvent? _microphone; private WaveOutEvent? _speaker; private BufferedWaveProvider? _audioBuffer;
    /// <summary>
    /// While this is non-null, StartCameraAsync does nothing.
    /// </summary>
    private CancellationTokenSource? _cameraLife;
    public event Action<string>? MediaError;
    public event Action<byte[]>? CameraFrameCaptured;
    public MediaSessionService(SignalingClient signaling) { _signaling = signaling; _settings = MediaDeviceSettings.Load(); }

    /// <summary>Envia PCM 16 kHz mono do microfone escolhido como mensagens binárias de áudio.</summary>
    public void StartMicrophone(string sessionId)
    {
        // A repeat call while recording is ignored even with another sessionId; the existing
        // handler keeps sending to the first session.
        if (_microphone != null) return;
        if (WaveInEvent.DeviceCount == 0) throw new InvalidOperationException("Nenhum microfone foi detectado.");
        if (_settings.MicrophoneIndex < 0 || _settings.MicrophoneIndex >= WaveInEvent.DeviceCount) throw new InvalidOperationException("O microfone configurado não está disponível.");
        // The format is 16000 samples/s × 2 bytes × 1 channel = 32000 bytes/s, so each 80 ms
        // buffer is about 2560 bytes.
        _microphone = new WaveInEvent { DeviceNumber = _settings.MicrophoneIndex, WaveFormat = new WaveFormat(16_000, 16, 1), BufferMilliseconds = 80 };
        _microphone.DataAvailable += async (_, e) =>
        {
            // Only the first BytesRecorded bytes are valid, and the range copies them into a new
            // array. The handler is async void, so send errors are reported through MediaError
            // instead of being thrown.
            try { await _signaling.SendMediaAsync(sessionId, "audio", e.Buffer[..e.BytesRecorded]); }
            catch (Exception ex) { MediaError?.Invoke("Falha ao transmitir microfone: " + ex.Message); }
        };
        _microphone.StartRecording();
    }
    public void StopMicrophone() { _microphone?.StopRecording(); _microphone?.Dispose(); _microphone = null; }
    /// <summary>Reproduz os buffers PCM recebidos no alto-falante configurado.</summary>
    public void PlayAudio(byte[] data)
    {
        if (_speaker == null)
        {
            // Two seconds at 32000 bytes/s is 64000 bytes. When data arrives faster than it plays,
            // the overflow is dropped instead of throwing.
            _audioBuffer = new BufferedWaveProvider(new WaveFormat(16_000, 16, 1)) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(2) };
            _speaker = new WaveOutEvent { DeviceNumber = _settings.SpeakerIndex };
            _speaker.Init(_audioBuffer); _speaker.Play();
        }
        // Incoming data must already be 16 kHz, 16-bit mono PCM, because the buffer does no
        // conversion.
        _audioBuffer!.AddSamples(data, 0, data.Length);
    }

    /// <summary>Aguarda a primeira imagem JPEG ser aberta e publicar os frames da câmera.</summary>
    public async Task StartCameraAsync(string sessionId)
    {
        if (_cameraLife != null) return;
        _cameraLife = new CancellationTokenSource();
        // The loop keeps its own token: StopCamera nulls the field, and a restart sets a new one.
        var token = _cameraLife.Token;
        // Asynchronous continuations keep the awaiting StartCameraAsync from resuming inline on
        // the capture loop's thread when the result is set.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(async () =>
        {
            try
            {
                using var camera = new VideoCapture(_settings.CameraIndex, VideoCaptureAPIs.DSHOW);
                if (!camera.IsOpened()) throw new InvalidOperationException("A câmera configurada não pôde ser aberta.");
                // These are requested values; the device may deliver a different size or rate.
                camera.FrameWidth = 640; camera.FrameHeight = 360; camera.Fps = 10;
                using var frame = new Mat();
                var first = true;
                while (!token.IsCancellationRequested)
                {
                    if (camera.Read(frame) && !frame.Empty())
                    {
                        Cv2.ImEncode(".jpg", frame, out var jpeg, new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 70) });
                        CameraFrameCaptured?.Invoke(jpeg);
                        // The send is awaited before the delay, so each cycle takes about 100 ms
                        // plus read, encode and send time.
                        await _signaling.SendMediaAsync(sessionId, "camera", jpeg);
                        // The result is set only after the first frame has actually been sent.
                        if (first) { ready.TrySetResult(true); first = false; }
                    }
                    // After StopCamera cancels the token, this delay throws
                    // OperationCanceledException, which ends the loop.
                    await Task.Delay(100, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { ready.TrySetCanceled(); }
            catch (Exception ex) { ready.TrySetException(ex); MediaError?.Invoke("Falha na câmera: " + ex.Message); StopCamera(); }
        }, token);
        // A timeout only ends this wait with an exception; the capture loop keeps running until
        // StopCamera.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await ready.Task.WaitAsync(timeout.Token);
    }
    public void StopCamera() { _cameraLife?.Cancel(); _cameraLife?.Dispose(); _cameraLife = null; }
    public void Dispose() { StopCamera(); StopMicrophone(); _speaker?.Stop(); _speaker?.Dispose(); }
}
