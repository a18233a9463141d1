/*
 * Plays a SoundEffectId with no volume argument, unlike ISoundEffectPlayer.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

public interface ISoundEffectService
{
    void PlayIfEnabled(SoundEffectId effectId);
}
