/*
 * Expands 8-bit mu-law samples to 16-bit linear PCM through a lookup table of shorts that the
 * static constructor fills once, so each decode is a single array access. The overloads decode one
 * byte, a whole buffer into a new short array, or a buffer into little-endian byte pairs.
 */
namespace FenviVo.Audio
{
    public class MuLawDecoder
    {
        private static short[] muLawToPcmMap;

        static MuLawDecoder()
        {
            muLawToPcmMap = new short[256];

            for (byte i = 0; i<255; i++)
            {
                muLawToPcmMap[i] = decode(i);
            }
        }

        /// <summary>
        /// Inverts the byte, then rebuilds the magnitude from exponent and mantissa and removes the
        /// 0x84 bias. 0xFF inverts to 0x00, giving (0x21 &lt;&lt; 2) - 0x84 = 0; 0x80 inverts to
        /// 0x7F, giving (0x3F &lt;&lt; 9) - 0x84 = 32124; 0x00 gives -32124.
        /// </summary>
        private static short decode(byte mulaw)
        {
            // Invert all bits
            mulaw = (byte) (~mulaw);
            int sign = (mulaw & 0x80);
            int exponent = (mulaw >> 4) & 0x07;
            int mantissa = mulaw & 0x0F;
            int sample = mantissa;
            sample |= 0x10;

            // shift left to re-place the top bit
            sample <<= 1;
            sample += 1;

            // Shift up by the exponent bits
            sample <<= exponent + 2;
            sample -= 0x84;

            return (short)((sign) == 0 ? sample : -sample);
        }

        public static short MuLawDecode(byte mulaw) 
        { 
            return muLawToPcmMap[mulaw]; 
        } 
        public static short[] MuLawDecode(byte[] data) 
        { 
            int size = data.Length; 
            short[] pcm = new short[size]; 
            for (int i = 0; i < size; i++) 
                pcm[i] = muLawToPcmMap[data[i]]; 
            return pcm; 
        } 
        public static void MuLawDecode(byte[] data, out short[] decoded) 
        { 
            int size = data.Length; 
            decoded = new short[size]; 
            for (int i = 0; i < size; i++) 
                decoded[i] = muLawToPcmMap[data[i]]; 
        } 
        public static void MuLawDecode(byte[] data, out byte[] decoded) 
        {
            int size = data.Length; 
            // Each sample takes two bytes, low byte first: -32124, which is 0x8284, is written as
            // 0x84 and then 0x82.
            decoded = new byte[size * 2]; 
            for (int i = 0; i < size; i++)
            { 
                decoded[2 * i] = (byte)(muLawToPcmMap[data[i]] & 0x00FF); 
                decoded[2 * i + 1] = (byte)(muLawToPcmMap[data[i]] >> 8); 
            } 
        }
    }
}
