/*
 * Option sets for the hit sound source and unlock mode settings.
 */
namespace BiomeBarrier
{
    public enum HitSoundSource { Ward, ShieldDome, Off }
    public enum UnlockMode { World, Personal, Either }
}
