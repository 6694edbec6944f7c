namespace FenviVo.Audio
{
/// <summary>
/// ALawDecoder handles decoding 8BIT ALaw format to 16 Bit PCM sound.
/// </summary>
public class ALawDecoder
{
    // alaw (8 bit) to pcm lookup table
    private static short[] aLawToPcmMap;

    /////////////////////////////////////////////////////////
    /// initialization code
    static ALawDecoder()
    {
        aLawToPcmMap = new short[256];
        for (int i = 0; i < 256; ++i)
            aLawToPcmMap[i] = decode((byte)i);
    }

    //
    // This function xors the alaw value with 0xd5 and expands it
    // from sign, exponent and mantissa to a 16 bit pcm value.
    //
    private static short decode(byte alaw)
    {
        // All 256 codes are decoded once into a table; lookups then index it directly by the byte.
        alaw = (byte)(alaw ^ 0xd5);
        int sign = alaw & 0x80;
        int exponent = (alaw & 0x70) >> 4;
        int mantissa = alaw & 0x0F;
        // Shifts the mantissa up and adds half a step (8), so the decoded value lands at the
        // middle of its quantization interval.
        mantissa <<= 4;
        mantissa += 8;
        if (exponent != 0)
        {
            // A nonzero exponent has an implied leading bit above the four mantissa bits.
            mantissa += 0x100;
        }
        if (exponent > 1)
        {
            // Example: 0xD5 XOR 0xD5 gives 0, which decodes to +8; exponent 7 shifts by 6.
            mantissa = mantissa << (exponent - 1);
        }

        return (short)(sign == 0 ? mantissa : -mantissa);
    }

    ////////////////////////////////////////////////////////////////////////////
    // code book ALAW -> PCM translation
    // bit 7 -> sign = value & 0x80
    // bit 6-4 >> 4 = exponent = value & 0x70
    // bit 0-3 >> 0 = mantissa = value & 0x0F
    public static short ALawDecode(byte alaw)
    {
        return aLawToPcmMap[alaw];
    }

    /// <summary>
    /// returns the 16 bit pcm samples of the alaw data
    /// </summary>
    /// <param name="data">bytearray of alaw data</param>
    /// <returns>array of 16bit values</returns>
    public static short[] ALawDecode(byte[] data)
    {
        int len = data.Length;
        short[] result = new short[len];
        for (int i = 0; i < len; i++)
        {
            result[i] = aLawToPcmMap[data[i]];
        }
        return result;
    }

    /// <summary>
    /// decodes the alaw data into a new short[] array of 16bit pcm data
    /// </summary>
    /// <param name="data"></param>
    /// <param name="decoded"></param>
    public static void ALawDecode(byte[] data, out short[] decoded)
    {
        int len = data.Length;
        decoded = new short[len];
        for (int i = 0; i < len; i++)
        {
            decoded[i] = aLawToPcmMap[data[i]];
        }
    }

    /// <summary>
    /// decodes the alaw data into a new byte[] array of little endian 16bit pcm data
    /// </summary>
    /// <param name="data"></param>
    /// <param name="decoded"></param>
    public static void ALawDecode(byte[] data, out byte[] decoded)
    {
        int len = data.Length;
        // The output has two bytes per sample, low byte first.
        decoded = new byte[len * 2];
        for (int i = 0; i < len; i++)
        {
            decoded[2 * i] = (byte)(aLawToPcmMap[data[i]] & 0xff);
            decoded[2 * i + 1] = (byte)(aLawToPcmMap[data[i]] >> 8);
        }
    }

    ////////////////////////////////////////////////////////////////////////////
}

}
