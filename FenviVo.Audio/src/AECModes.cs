/*
 * Five enums each name the settings of one echo-cancellation switch, and AECModes holds one value
 * of each so a caller can pass all five together.
 */
namespace FenviVo.Audio
{
    public enum eAdaptation
    {
        aOff,
        aFullAdapt,
        aLiteAdapt
    };

    public enum eZeroCoeff
    {
        zDisabled,
        zEnabled
    };

    public enum eNLP
    {
        nDisabled,
        nEnabled
    };

    public enum eToneDisabling
    {
        tDisabled,
        tEnabled
    };

    public enum eAntiHowling
    {
        aDisabled,
        aEnabled
    };

    /// <summary>
    /// A default AECModes has every field at its first member, such as aOff and zDisabled.
    /// </summary>
    public struct AECModes
    {
        public eAdaptation adaptation;
        public eZeroCoeff zeroCoeff;
        public eNLP nlp;
        public eToneDisabling toneDisabling;
        public eAntiHowling antiHowling;
    };
}
