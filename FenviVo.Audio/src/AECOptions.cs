/*
 * Bundles the settings for echo cancellation: algorithm choice, PCM channels, rate and depth, echo
 * tail, the AECModes switches and a frame size, all as plain value fields.
 */
namespace FenviVo.Audio
{
    public enum eAlgorithmType
    {
        aSubband,
        aFullband,
        aFastSubband
    }

    public struct AECPCMType
    {
        public int channels;
        public int sampleFrequency;
        public int bitsPerSample;
    }

    public struct AECOptions
    {
        public eAlgorithmType algoType;
        public AECPCMType pcmType;
        public int echotail;
        public AECModes modes;
        public int frameSize;
    }
}
