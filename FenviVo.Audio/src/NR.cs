/*
 * Wraps a native noise-reduction instance from AudioApi.dll. NR creates it from the frame size,
 * the sample rate and an initial frame count, keeps the returned handle, and passes that handle to
 * every later call. Process returns a new buffer as long as the input, and the finalizer destroys
 * the native instance.
 */
using System;
using System.Runtime.InteropServices;

namespace FenviVo.Audio
{
    public class NR
    {
        //Native instance id
        private Int64 _id = 0;

        public NR(Int32 frameSize, Int32 samplesPerSecond, Int32 initFrames)
        {
            _id = NRApi.Create(frameSize, samplesPerSecond, initFrames);
        }

        ~NR()
        {
            NRApi.Destroy(_id);
        }

        public byte[] Process(byte[] frame)
        {
            byte[] processedFrame = new byte[frame.Length];

            //get a pointer to the source
            GCHandle inPtr = GCHandle.Alloc(frame, GCHandleType.Pinned);

            //get a pointer to the destination
            GCHandle outPtr = GCHandle.Alloc(processedFrame, GCHandleType.Pinned);

            //process frame using noise suppression
            NRApi.Process(_id, inPtr.AddrOfPinnedObject(), outPtr.AddrOfPinnedObject());

            //free pointers
            outPtr.Free();
            inPtr.Free();

            return processedFrame;
        }

        public Int32 GetLatencyInBytes()
        {
            return NRApi.GetLatencyInBytes(_id);
        }
    }

    class NRApi
    {
        /// <summary>
        /// EntryPoint maps each short managed name to its native export, whose name ends in NR.
        /// </summary>
        [DllImport("AudioApi.dll", EntryPoint = "CreateNR")]
        public static extern Int64 Create(Int32 frameSize, Int32 samplesPerSecond, Int32 initFrames);

        [DllImport("AudioApi.dll", EntryPoint = "DestroyNR")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool Destroy(Int64 id);

        [DllImport("AudioApi.dll", EntryPoint = "ProcessNR")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool Process(Int64 id, IntPtr inFrame, IntPtr outFrame);

        [DllImport("AudioApi.dll", EntryPoint = "GetLatencyInBytesNR")]
        public static extern Int32 GetLatencyInBytes(Int64 id);
    }
}
