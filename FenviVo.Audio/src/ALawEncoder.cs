namespace FenviVo.Audio
{
/// <summary>
/// ALawEncoder handles encoding 16 Bit PCM sound to 8BIT ALaw format.
/// </summary>
/// 
public class ALawEncoder
{
    public const int MAX = 32767;

    /////////////////////////////////////////////////////////
    /// IMPORTANT NOTE!
    /// This code needs to be able to run on every platform without a need to recompile.
    /// If you are implementing another language, you may need to fields that are marked as short below as signed 16BIT depending on the language.
    /// for example in Actionscript please make sure that those fields are initialized as signed and not unsigned -- see the value: 32768: Within the hex it should be presented as 0x8000 -- in Actionscript this is by default 
    /// unsigned and needs to be converted to -32768 to make the routine work fine.
    ////////////////////////////////////////////////////////

    /////////////////////////////////////////////////////////
    /// initialization code
    static ALawEncoder()
    {
        // The loop runs over every short value; masking with 0xffff maps negatives into the upper
        // half of the table.
        for (int i = short.MinValue; i <= MAX; i++)
        {
            pcmToALawMap[i & 0xffff] = encode(i);
        }
    }

    // pcm to alaw (8 bit) lookup table
    private static byte[] pcmToALawMap = new byte[65536];

    // code book PCM -> ALAW translation
    // bit 7 -> sign = value & 0x80
    // bit 6-4 >> 4 = exponent = value & 0x70
    // bit 0-3 >> 0 = mantissa = value & 0x0F
    private static byte encode(int pcm)
    {
        // Bit 15 becomes the A-law sign bit 7. Negation of -32768 gives 32768, which the clamp
        // brings to MAX.
        int sign = (pcm & 0x8000) >> 8;
        if (sign != 0)
            pcm = -pcm;
        if (pcm > MAX) pcm = MAX;
        // search inline
        int mask = 0x4000;
        int exponent = 7;
        // Finds the highest set bit from bit 14 down to bit 8 to get exponent 7 to 1. Anything
        // below bit 8 gets exponent 0.
        for (; (pcm & mask) == 0 && exponent > 0; exponent--, mask >>= 1)
        {
        }
        // Exponent 0 takes bits 4 to 7. Otherwise the four bits below the leading one are taken.
        int mantissa = (pcm >> (exponent == 0 ? 4 : (exponent + 3))) & 0x0f;
        byte alaw = (byte)(sign | (exponent << 4) | mantissa);
        // The XOR with 0xD5 inverts the even bits, and the sign bit for positive values, matching
        // the XOR undone by the decoder.
        alaw = (byte)(alaw ^ 0xd5);
        return alaw;
    }

    /////////////////////////////////////////////////////////

    /// <summary>
    /// returns an 8 bit alaw encoded sample from a 16bit pcm sample
    /// 
    /// ALaw encoding transform is mapped in an 65536 element lookup table. 
    /// Creating this lookup table is really fast and gets done at runtime.
    /// </summary>
    /// <param name="pcm">16bit pcm value</param>
    /// <returns>8 bit encoded pcm number</returns>
    public static byte ALawEncode(int pcm)
    {
        // Only the low 16 bits are used, so int inputs outside the short range wrap rather than
        // clamp.
        return pcmToALawMap[pcm & 0xffff];
    }

    public static byte ALawEncode(short pcm)
    {
        return pcmToALawMap[pcm & 0xffff];
    }

    /// <summary>
    /// a helper function encodes an array of encoded values and returns a byte[]
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static byte[] ALawEncode(int[] data)
    {
        int len = data.Length;
        byte[] result = new byte[len];
        for (int i = 0; i < len; i++)
        {
            result[i] = ALawEncode(data[i]);
        }
        return result;
    }


    public static byte[] ALawEncode(short[] data)
    {
        int len = data.Length;
        byte[] result = new byte[len];
        for (int i = 0; i < len; i++)
        {
            result[i] = ALawEncode(data[i]);
        }
        return result;
    }

    public static byte[] ALawEncode(byte[] data)
    {
        int len = data.Length / 2;
        byte[] result = new byte[len];
        for (int i = 0; i < len; i++)
        {
            // Little-endian pairs; an odd trailing byte is ignored.
            result[i] = ALawEncode(data[2 * i + 1] << 8 | data[2 * i]);
        }
        return result;
    }


    /// <summary>
    /// encodes little endian 16bit pcm data into 8 bit alaw samples
    /// written to the given target array.
    /// </summary>
    /// <param name="data">little endian 16bit pcm data</param>
    /// <param name="target">array receiving the 8 bit encoded samples</param>
    public static void ALawEncode(byte[] data, byte[] target)
    {
        // Target must hold at least data.Length / 2 bytes.
        int len = data.Length / 2;
        for (int i = 0; i < len; i++)
        {
            target[i] = ALawEncode(data[2 * i + 1] << 8 | data[2 * i]);
        }
    }
}

}
