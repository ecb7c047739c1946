using NAudio.CoreAudioApi;

namespace Core;

/// <summary>
/// The peak level of the game process's own sound, from its WASAPI audio session on the default
/// output device (Windows only; elsewhere there is no meter and <see cref="Attach"/> refuses).
/// </summary>
public sealed class WowAudioMeter
{
    private AudioMeterInformation? meter;
    private MMDevice? device; // kept: the session's meter lives on the device's session manager

    public bool Available => meter != null;

    /// <summary>Finds the session of <paramref name="processId"/>; false when it has none (yet: the game opens it with its first sound).</summary>
    public bool Attach(int processId)
    {
        meter = null;
        if (!OperatingSystem.IsWindows())
            return false;

        using var devices = new MMDeviceEnumerator();
        device?.Dispose();
        device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        SessionCollection sessions = device.AudioSessionManager.Sessions;
        for (int i = 0; i < sessions.Count; i++)
        {
            AudioSessionControl session = sessions[i];
            if (session.GetProcessID == (uint)processId)
            {
                meter = session.AudioMeterInformation;
                return true;
            }
        }
        return false;
    }

    /// <summary>The current peak, 0..1; silence while not attached.</summary>
    public float Peak() => meter?.MasterPeakValue ?? 0f;
}
