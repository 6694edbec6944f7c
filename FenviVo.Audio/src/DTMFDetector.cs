/*
 * Turns 16-bit little-endian PCM frames into samples and asks the native GetDTMF for a tone code.
 * A tone is returned only on the first frame where it differs from the last one detected. A frame
 * without a tone, or a native error, clears that memory, so a repeated key press is reported
 * again. Native errors and exceptions are logged and give '\0'.
 */
using System;
using System.Runtime.InteropServices;
using FenviVo.Generic;

namespace FenviVo.Audio
{
	public class DTMFDetector
	{
		/// <summary>
		/// The tone most recently detected; '\0' after silence or an error.
		/// </summary>
		private char _lastTone = '\0';

		public DTMFDetector()
		{
		}

		[DllImport("AudioApi.dll")]
		unsafe private static extern uint GetDTMF(short* pSrc,
												int nSrcLen,
												char* pDTMFCode,
												int nCodeLen,
												int nSampleRate,
												int nScaleFactor,
												double dMinMagFactor);
        
        

		public unsafe char DetectTone(byte[] frame, int sampleRate)
		{
			short[] monoFrame = new short[frame.Length / 2];
			// Each byte pair is low byte first: bytes 0x34, 0x12 make the sample 0x1234.
			for (int i = 0, j = 0; i < frame.Length; i += 2, j++)
			{
				monoFrame[j] = frame[i + 1];
				monoFrame[j] = (short)(monoFrame[j] << 8);
				monoFrame[j] = (short)(monoFrame[j] | frame[i]);
			}
			
			char retVal = '\0';

			char[] code = new char[2];

			try
			{
				// Both arrays are pinned so the native call gets stable pointers; an empty frame
				// throws here and is caught below, giving '\0'.
				fixed(char* pDTMFCode = &code[0])
				{
					fixed(short* pSrc = &monoFrame[0])
					{
						uint err = GetDTMF(pSrc, monoFrame.Length, 
							pDTMFCode, code.Length,
							sampleRate, 8, 1.0 );	
						if (err == 0)
						{						
							if (code[0] == '\0')
							{	
								_lastTone = '\0';
							}
							else
							{
								// A tone held across consecutive frames is returned only once.
								if (_lastTone != code[0])
								{
									_lastTone = code[0];
									retVal = code[0];
								}
							}
						}
						else
						{
							Logger.WriteLog(String.Format("DTMF detection failed, err = {0}", err), Logger.LogLevel.INFO);
							_lastTone = '\0';
						}
					}
				}
			}			
			catch (Exception e)
			{
				Logger.WriteLog(e.Message, Logger.LogLevel.INFO);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.INFO);
			}
			
			return retVal;
		}
	}
}
