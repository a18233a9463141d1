using System.IO;
using System.Windows.Media;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.UI.Audio;

/// <summary>
/// Plays the interface sounds (Sounds\&lt;SoundEffectId&gt;.wav beside the program) at the saved volume when the
/// settings allow sound. Created on the UI thread, which plays them.
/// </summary>
public sealed class SoundEffectService : ISoundEffectService
{
    /// <summary>
    /// Settings are read on every call, so a change to the switch or the volume applies to the next
    /// sound.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly MediaPlayer _player = new();

    public SoundEffectService(ISettingsService settings) => _settings = settings;

    public void PlayIfEnabled(SoundEffectId effectId)
    {
        var settings = _settings.Current;
        if (!settings.SoundEnabled)
            return;

        _player.Open(new Uri(Path.Combine(AppContext.BaseDirectory, "Sounds", effectId + ".wav")));
        // Volume takes 0 to 1, so a saved 40 percent becomes 0.4.
        _player.Volume = settings.SoundVolumePercent / 100d;
        _player.Play();
    }
}
