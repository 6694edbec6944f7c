/*
 * Names the three activity states an audio frame can carry: muted, silent or active.
 */
namespace FenviVo.Audio
{
    public enum eAudioActivity
    {
        aMute,
        aSilent,
        aActive
    };
}
