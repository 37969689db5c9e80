using System.Text.Json;

namespace DallaTra.App;

/// <summary>
/// The audio and video devices a session uses, read from media-devices.json beside
/// app-session.json. A missing or unreadable file gives device 0 for each.
/// </summary>
public sealed record MediaDeviceSettings(int MicrophoneIndex = 0, int SpeakerIndex = 0, int CameraIndex = 0)
{
    public static MediaDeviceSettings Load()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaTra", "default", "media-devices.json");
            return JsonSerializer.Deserialize<MediaDeviceSettings>(File.ReadAllText(path)) ?? new();
        }
        catch { return new(); }
    }
}
