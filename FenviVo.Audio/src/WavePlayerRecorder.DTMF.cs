using System;

namespace FenviVo.Audio
{
    public partial class WavePlayerRecorder
    {
        /// <summary>
        /// Row (low) and column (high) tone frequencies of the DTMF keypad, in Hz.
        /// </summary>
        private static readonly double[] DTMF_ROW_FREQUENCIES = { 697, 770, 852, 941 };
        private static readonly double[] DTMF_COLUMN_FREQUENCIES = { 1209, 1336, 1477 };

        /// <summary>
        /// Keys in table order (1-9, 0, *, #, as GetDtmfBuffer reads them), each as its row and
        /// column index on the keypad.
        /// </summary>
        private static readonly int[,] DTMF_KEYS =
        {
            { 0, 0 }, { 0, 1 }, { 0, 2 },
            { 1, 0 }, { 1, 1 }, { 1, 2 },
            { 2, 0 }, { 2, 1 }, { 2, 2 },
            { 3, 1 }, { 3, 0 }, { 3, 2 }
        };

        #region Methods

        /// <summary>
        /// Fills table with one tone per key: secs * rate samples on each of the DTMF_CHANNELS
        /// interleaved channels, each sample the sum of the key's row and column sines of the given
        /// amplitude (so the peak stays within twice the amplitude).
        /// </summary>
        private void InitDTMF(double secs, int rate, int amplitude, ref short[][] table)
        {
            int samples = (int)(secs * rate);
            table = new short[DTMF_KEYS.GetLength(0)][];
            for (int key = 0; key < table.Length; key++)
            {
                double row = 2 * Math.PI * DTMF_ROW_FREQUENCIES[DTMF_KEYS[key, 0]] / rate;
                double column = 2 * Math.PI * DTMF_COLUMN_FREQUENCIES[DTMF_KEYS[key, 1]] / rate;
                short[] tone = new short[samples * DTMF_CHANNELS];
                for (int i = 0; i < samples; i++)
                {
                    short sample = (short)(amplitude * (Math.Sin(row * i) + Math.Sin(column * i)));
                    for (int channel = 0; channel < DTMF_CHANNELS; channel++)
                    {
                        tone[i * DTMF_CHANNELS + channel] = sample;
                    }
                }
                table[key] = tone;
            }
        }
        #endregion
    }
}
