/*
 * Wraps a native echo canceller loaded from AudioApi.dll, held by a handle that the constructor
 * creates and the finalizer destroys. The frame size used for chunking is read once at
 * construction from the native default options. ProcessFrame splits the reference and echo buffers
 * into frames of that size, zero-pads the last partial frame, and passes each pair to the native
 * processor. The output frame is pinned so native code can write into it, and only the valid bytes
 * are copied back.
 */
using System;
using System.Runtime.InteropServices;

namespace FenviVo.Audio
{
    public class AEC
    {
        /// <summary>
        /// Native instance handle returned by CreateAEC; every AECApi call receives it.
        /// </summary>
        long _id = 0;
        /// <summary>
        /// Captured once, so its frameSize sets the chunk size for all later ProcessFrame calls,
        /// even after SetOptions.
        /// </summary>
        AECOptions _supportedOptions;
        public AEC()
        {
            _id = AECApi.Create();

            _supportedOptions = GetDefaultAndSupportedOptions();
        }

        /// <summary>
        /// Releases the native instance only when the garbage collector finalizes this object.
        /// </summary>
        ~AEC()
        {
            AECApi.Destroy(_id);
        }

        /// <summary>
        /// Output has the reference length, and echo must be at least that long or Array.Copy
        /// throws. The returned value is the native result of the last frame only, and an empty
        /// reference gives zero frames and false.
        /// </summary>
        public bool ProcessFrame(byte[] reference, byte[] echo, out byte[] output)
        {
            bool ret = false;
            output = new byte[reference.Length];

            byte[] frameRef = new byte[_supportedOptions.frameSize];
            byte[] frameEcho = new byte[_supportedOptions.frameSize];
            byte[] frameOut = new byte[_supportedOptions.frameSize];

            // Example: frameSize 320 and 700 bytes gives 700 % 320 = 60, so there are 3 frames and
            // the last copies 60 bytes.
            bool hasPart = (reference.Length % frameRef.Length) != 0;
            int framesNumber = (reference.Length / frameRef.Length) + (hasPart ? 1 : 0);
            for (int i = 0; i < framesNumber; i++)
            {
                // Clearing zero-pads the tail of a partial last frame.
                Array.Clear(frameRef, 0, frameRef.Length);
                Array.Clear(frameEcho, 0, frameEcho.Length);
                int copySize = frameRef.Length;
                if (i == framesNumber - 1)
                {
                    if (hasPart)
                    {
                        copySize = reference.Length % frameRef.Length;
                    }
                }
                Array.Copy(reference, i * _supportedOptions.frameSize, frameRef, 0, copySize);
                Array.Copy(echo, i * _supportedOptions.frameSize, frameEcho, 0, copySize);

                // Pinning keeps the array from moving while native code writes through the raw
                // pointer, and it is released right after the call.
                GCHandle gchOutput = GCHandle.Alloc(frameOut, GCHandleType.Pinned);

                // Full-size buffers are passed, but copySize tells the native side how many bytes
                // are valid.
                ret = AECApi.Process(_id, frameRef, frameEcho, gchOutput.AddrOfPinnedObject(), copySize);

                gchOutput.Free();
                Array.Copy(frameOut, 0, output, i * _supportedOptions.frameSize, copySize);
            }

            return ret;
        }

        /// <summary>
        /// Changes only the native state, so the cached chunk size stays the same.
        /// </summary>
        public void SetOptions(AECOptions options)
        {
            AECApi.SetOptions(_id, options);
        }

        public AECOptions GetDefaultAndSupportedOptions()
        {
            return AECApi.GetDefaultAndSupportedOptions(_id);
        }

        /// <summary>
        /// Queries the native instance on every read, with no cached copy.
        /// </summary>
        public AECOptions Options
        {
            get
            {
                return AECApi.GetOptions(_id);
            }
        }

        static void Main(string[] args)
        {
        }
    }

    /// <summary>
    /// P/Invoke bindings to AudioApi.dll, all taking the handle returned by Create.
    /// </summary>
    class AECApi
    {
        [DllImport("AudioApi.dll", EntryPoint = "CreateAEC")]
        public static extern Int64 Create();

        [DllImport("AudioApi.dll", EntryPoint = "DestroyAEC")]
        public static extern void Destroy(Int64 id);

        [DllImport("AudioApi.dll", EntryPoint = "GetOptions")]
        public static extern AECOptions GetOptions(Int64 id);

        [DllImport("AudioApi.dll", EntryPoint = "SetOptions")]
        public static extern void SetOptions(Int64 id, AECOptions options);

        [DllImport("AudioApi.dll", EntryPoint = "GetDefaultAndSupportedOptions")]
        public static extern AECOptions GetDefaultAndSupportedOptions(Int64 id);

        //const char* reference, const char* echo, char* output, int frameSize
        [DllImport("AudioApi.dll", EntryPoint = "ProcessAEC")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool Process(Int64 id, byte[] reference, byte[] echo, IntPtr output, int frameSize);
    }
}
