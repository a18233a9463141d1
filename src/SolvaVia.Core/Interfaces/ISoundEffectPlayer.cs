/*
 * Plays a SoundEffectId at a volume given as an integer percentage.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

public interface ISoundEffectPlayer
{
    void Play(SoundEffectId effectId, int volumePercent);
}
