/*
 * Holds a handle to a native codec, which each subclass creates in its constructor and the
 * finalizer destroys. Every operation passes the handle to the matching AudioApi export, pinning
 * the managed arrays with fixed for the call. Output buffers are sized by the caller; AudioManager
 * sizes compressed buffers as PCM length divided by GetCompressionRatio.
 */
using System;
using System.Runtime.InteropServices;
using FenviVo.Generic;

namespace FenviVo.Audio
{

	public abstract class ICodec
	{
		/// <summary>
		/// Zero until a subclass constructor stores the handle returned by CreateCodec.
		/// </summary>
		protected long _id = 0;

		~ICodec()
		{
			ICodecApi.DestroyCodec(_id);
		}
		
		public virtual unsafe int CompressFrame(byte[] pcmFrame, byte[] compressedFrame)
		{
			// The frame variants pass no length, so both buffers must already have the sizes the
			// native side expects, which GetPcmFrameLength and GetCompressedFrameLength report.
			// Empty arrays throw when indexed at 0.
			fixed(byte* pcmFramePtr = &pcmFrame[0], compressedFramePtr = &compressedFrame[0])
			{
				return ICodecApi.CompressFrame(_id, pcmFramePtr, compressedFramePtr);
			}
		}
		
		public virtual unsafe int Compress(byte[] pcmStream, byte[] bitStream)
		{		
			fixed(byte* pcmStreamPtr = &pcmStream[0], bitStreamPtr = &bitStream[0])
			{
				// Only the input length is passed; bitStream must be large enough for the
				// compressed output.
				return ICodecApi.Compress(_id, pcmStreamPtr, pcmStream.Length, bitStreamPtr);
			}
		}

		public virtual unsafe int DeCompressFrame(byte[] compressedFrame, byte[] pcmFrame)
		{
			fixed(byte* compressedFramePtr = &compressedFrame[0], pcmFramePtr = &pcmFrame[0])
			{
				return ICodecApi.DeCompressFrame(_id, compressedFramePtr, pcmFramePtr);
			}
		}
		
		public virtual unsafe int DeCompress(byte[] bitStream, byte[] pcmStream)
		{
			fixed(byte* bitStreamPtr = &bitStream[0], pcmStreamPtr = &pcmStream[0])
			{
				// pcmStream is sized by the caller for the decompressed output.
				return ICodecApi.DeCompress(_id, bitStreamPtr, bitStream.Length, pcmStreamPtr);
			}
		}
		
		public virtual int GetCompressionRatio()
		{
			return ICodecApi.GetCompressionRatio(_id);
		}

		public virtual int GetPcmFrameLength()
		{
			return ICodecApi.GetPcmFrameLength(_id);
		}

		public virtual int GetCompressedFrameLength()
		{
			return ICodecApi.GetCompressedFrameLength(_id);
		}
	}
    public class G723 : ICodec
    {
        public G723()
        {
            // The enum value selects which native codec is created.
            _id = ICodecApi.CreateCodec(ICodecApi.eCodec.cG723);
        }
        public override string ToString()
        {
            return "G723";
        }
    }
    public class G729 : ICodec
    {
        public G729()
        {
            _id = ICodecApi.CreateCodec(ICodecApi.eCodec.cG729);
        }
        public override string ToString()
        {
            return "G729";
        }
    }
    public class G711 : ICodec
    {
        public G711()
        {
            _id = ICodecApi.CreateCodec(ICodecApi.eCodec.CG711);
        }
        public override string ToString()
        {
            return "G711";
        }
    }

    internal class ICodecApi
    {
        /// <summary>
        /// CreateCodec receives these numeric values as the codec selector.
        /// </summary>
        public enum eCodec
        {
            cG723 = 0,
            cG729 = 1,
            CG711 = 2,
        };

        [DllImport("AudioApi.dll")]
        static public extern Int64 CreateCodec(eCodec codec);

        [DllImport("AudioApi.dll")]
        static public extern void DestroyCodec(Int64 id);

        [DllImport("AudioApi.dll")]
        unsafe static public extern int CompressFrame(Int64 id, byte* pPcmFrame, byte* pCompressedFrame);

        [DllImport("AudioApi.dll")]
        unsafe static public extern int Compress(Int64 id, byte* pPcmStream, int pcmStreamLength, byte* pBitStream);

        [DllImport("AudioApi.dll")]
        unsafe static public extern int DeCompressFrame(Int64 id, byte* pCompressedFrame, byte* pPcmFrame);

        [DllImport("AudioApi.dll")]
        unsafe static public extern int DeCompress(Int64 id, byte* pBitStream, int bitStreamLength, byte* pPcmStream);

        [DllImport("AudioApi.dll")]
        static public extern Int32 GetCompressionRatio(Int64 id);

        [DllImport("AudioApi.dll")]
        static public extern Int32 GetPcmFrameLength(Int64 id);

        [DllImport("AudioApi.dll")]
        static public extern Int32 GetCompressedFrameLength(Int64 id);
    }
}
