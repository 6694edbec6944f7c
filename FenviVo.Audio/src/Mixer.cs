/*
 * Sets and reads levels on an audio mixer through native functions in AudioApi.dll, addressing
 * each control by a device id, a destination line type, a source line type and a control type. The
 * constants rebuild the line and control type codes the native side expects, with control types
 * packed from class, subclass and unit bit fields. A Mixer holds one device id, taken either from
 * a WavePlayerRecorder in player configuration or given directly. While that id is the invalid
 * sentinel, both setters return false. SetControlValue and EnableControl map an eControl value to
 * a destination, source and control triple before calling the native setter, and for the
 * microphone SetControlValue first calls EnableControl to clear the mute.
 */
using System;
using System.Runtime.InteropServices;

namespace FenviVo.Audio
{
    /// <summary>
    /// Instances share no state; each keeps only its own device id and passes it as the first
    /// argument of every native call.
    /// </summary>
    public class Mixer
    {
        #region C# Wrapper
        /// <summary>
        /// Every import takes dstType before srcType; both are UInt32, so swapping them still
        /// compiles but addresses another line.
        /// </summary>
        [DllImport("AudioApi.dll")]
        public static extern bool SetMixerControlValue(int devID, UInt32 dstType, UInt32 srcType, UInt32 controlType, UInt32 val);

        /// <summary>
        /// Writes a boolean control such as mute; EnableControl uses it for the microphone mute on
        /// the WaveIn destination.
        /// </summary>
        [DllImport("AudioApi.dll")]
        public static extern bool EnableMixerControl(int devID, UInt32 dstType, UInt32 srcType, UInt32 controlType, bool enable);

        [DllImport("AudioApi.dll")]
        public static extern UInt32 GetMixerControlValue(int devID, UInt32 dstType, UInt32 srcType, UInt32 controlType);

        /// <summary>
        /// Gives the upper bound that SetControlValue multiplies its percentage by, so the caller
        /// never needs to know the device's raw range.
        /// </summary>
        [DllImport("AudioApi.dll")]
        public static extern UInt32 GetMixerControlMaxValue(int devID, UInt32 dstType, UInt32 srcType, UInt32 controlType);

        [DllImport("AudioApi.dll")]
        public static extern UInt32 GetMixerControlMinValue(int devID, UInt32 dstType, UInt32 srcType, UInt32 controlType);
        #endregion

        #region defines

        /*Type of control*/
        private const UInt32 MIXERCONTROL_CT_CLASS_MASK = 0xF0000000;
        /// <summary>
        /// The class sits in the top four bits picked out by the mask above, so the eight class
        /// values step by 0x10000000.
        /// </summary>
        private const UInt32 MIXERCONTROL_CT_CLASS_CUSTOM = 0x00000000;
        private const UInt32 MIXERCONTROL_CT_CLASS_METER = 0x10000000;
        private const UInt32 MIXERCONTROL_CT_CLASS_SWITCH = 0x20000000;
        private const UInt32 MIXERCONTROL_CT_CLASS_NUMBER = 0x30000000;
        private const UInt32 MIXERCONTROL_CT_CLASS_SLIDER = 0x40000000;
        private const UInt32 MIXERCONTROL_CT_CLASS_FADER = 0x50000000;
        private const UInt32 MIXERCONTROL_CT_CLASS_TIME = 0x60000000;
        private const UInt32 MIXERCONTROL_CT_CLASS_LIST = 0x70000000;

        /*SubType of control*/
        private const UInt32 MIXERCONTROL_CT_SUBCLASS_MASK = 0x0F000000;
        /// <summary>
        /// Subclass values share the second nibble and only mean something within a class:
        /// 0x01000000 is a button for switches, milliseconds for time controls and multiple
        /// selection for lists.
        /// </summary>
        private const UInt32 MIXERCONTROL_CT_SC_SWITCH_BOOLEAN = 0x00000000;
        private const UInt32 MIXERCONTROL_CT_SC_SWITCH_BUTTON = 0x01000000;
        private const UInt32 MIXERCONTROL_CT_SC_METER_POLLED = 0x00000000;
        private const UInt32 MIXERCONTROL_CT_SC_TIME_MICROSECS = 0x00000000;
        private const UInt32 MIXERCONTROL_CT_SC_TIME_MILLISECS = 0x01000000;
        private const UInt32 MIXERCONTROL_CT_SC_LIST_SINGLE = 0x00000000;
        private const UInt32 MIXERCONTROL_CT_SC_LIST_MULTIPLE = 0x01000000;

        /*Units of control*/
        private const UInt32 MIXERCONTROL_CT_UNITS_MASK = 0x00FF0000;
        /// <summary>
        /// Units occupy bits 16 to 23, the bits the mask above selects, so they never overlap the
        /// class or subclass fields.
        /// </summary>
        private const UInt32 MIXERCONTROL_CT_UNITS_CUSTOM = 0x00000000;
        private const UInt32 MIXERCONTROL_CT_UNITS_BOOLEAN = 0x00010000;
        private const UInt32 MIXERCONTROL_CT_UNITS_SIGNED = 0x00020000;
        private const UInt32 MIXERCONTROL_CT_UNITS_UNSIGNED = 0x00030000;
        private const UInt32 MIXERCONTROL_CT_UNITS_DECIBELS = 0x00040000;	/* in 10ths */
        private const UInt32 MIXERCONTROL_CT_UNITS_PERCENT = 0x00050000;	/* in 10ths */

        /*Destination types. like MIXERLINE_COMPONENTTYPE_ * */
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_FIRST = 0x00000000;
        /// <summary>
        /// Destinations run from 0 to 8 upward from DST_FIRST, and DST_LAST equals the VOICEIN
        /// value, so the range is inclusive at both ends.
        /// </summary>
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_UNDEFINED = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 0);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_DIGITAL = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 1);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_LINE = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 2);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_MONITOR = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 3);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_SPEAKERS = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 4);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_HEADPHONES = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 5);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_TELEPHONE = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 6);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_WAVEIN = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 7);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_VOICEIN = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 8);
        public const UInt32 MIXERLINE_COMPONENTTYPE_DST_LAST = (MIXERLINE_COMPONENTTYPE_DST_FIRST + 8);

        /*Source types. like MIXERLINE_COMPONENTTYPE_ * */
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_FIRST = 0x00001000;
        /// <summary>
        /// Sources start at 0x1000, which keeps them apart from every destination value; they run
        /// from 0x1000 to 0x100A inclusive.
        /// </summary>
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_UNDEFINED = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 0);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_DIGITAL = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 1);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_LINE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 2);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 3);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_SYNTHESIZER = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 4);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_COMPACTDISC = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 5);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_TELEPHONE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 6);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_PCSPEAKER = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 7);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_WAVEOUT = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 8);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_AUXILIARY = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 9);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_ANALOG = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 10);
        public const UInt32 MIXERLINE_COMPONENTTYPE_SRC_LAST = (MIXERLINE_COMPONENTTYPE_SRC_FIRST + 10);
        /// <summary>
        /// NO_SOURCE works out to 0x100B, one past SRC_LAST, so it can never equal a real source
        /// type; SetControlValue passes it as the source for cVolume.
        /// </summary>
        public const UInt32 NO_SOURCE = (MIXERLINE_COMPONENTTYPE_SRC_LAST + 1);	//Virtual value only for our use.


        /*Control types.  like MIXERCONTROL_CONTROLTYPE_ * */
        public const UInt32 MIXERCONTROL_CONTROLTYPE_CUSTOM = (MIXERCONTROL_CT_CLASS_CUSTOM | MIXERCONTROL_CT_UNITS_CUSTOM);
        /// <summary>
        /// Each control type ORs a class, a subclass and units; for example VOLUME is FADER
        /// 0x50000000 OR unsigned units 0x00030000, which gives 0x50030000, plus 1, which gives
        /// 0x50030001. Types written as another type plus n change only the low bits and keep that
        /// type's class and units.
        /// </summary>
        public const UInt32 MIXERCONTROL_CONTROLTYPE_BOOLEANMETER = (MIXERCONTROL_CT_CLASS_METER | MIXERCONTROL_CT_SC_METER_POLLED | MIXERCONTROL_CT_UNITS_BOOLEAN);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_SIGNEDMETER = (MIXERCONTROL_CT_CLASS_METER | MIXERCONTROL_CT_SC_METER_POLLED | MIXERCONTROL_CT_UNITS_SIGNED);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_PEAKMETER = (MIXERCONTROL_CONTROLTYPE_SIGNEDMETER + 1);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_UNSIGNEDMETER = (MIXERCONTROL_CT_CLASS_METER | MIXERCONTROL_CT_SC_METER_POLLED | MIXERCONTROL_CT_UNITS_UNSIGNED);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_BOOLEAN = (MIXERCONTROL_CT_CLASS_SWITCH | MIXERCONTROL_CT_SC_SWITCH_BOOLEAN | MIXERCONTROL_CT_UNITS_BOOLEAN);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_ONOFF = (MIXERCONTROL_CONTROLTYPE_BOOLEAN + 1);
        /// <summary>
        /// MUTE works out to 0x20010002, the switch control that EnableControl writes for the
        /// microphone.
        /// </summary>
        public const UInt32 MIXERCONTROL_CONTROLTYPE_MUTE = (MIXERCONTROL_CONTROLTYPE_BOOLEAN + 2);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_MONO = (MIXERCONTROL_CONTROLTYPE_BOOLEAN + 3);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_LOUDNESS = (MIXERCONTROL_CONTROLTYPE_BOOLEAN + 4);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_STEREOENH = (MIXERCONTROL_CONTROLTYPE_BOOLEAN + 5);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_BASS_BOOST = (MIXERCONTROL_CONTROLTYPE_BOOLEAN + 0x00002277);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_BUTTON = (MIXERCONTROL_CT_CLASS_SWITCH | MIXERCONTROL_CT_SC_SWITCH_BUTTON | MIXERCONTROL_CT_UNITS_BOOLEAN);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_DECIBELS = (MIXERCONTROL_CT_CLASS_NUMBER | MIXERCONTROL_CT_UNITS_DECIBELS);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_SIGNED = (MIXERCONTROL_CT_CLASS_NUMBER | MIXERCONTROL_CT_UNITS_SIGNED);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_UNSIGNED = (MIXERCONTROL_CT_CLASS_NUMBER | MIXERCONTROL_CT_UNITS_UNSIGNED);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_PERCENT = (MIXERCONTROL_CT_CLASS_NUMBER | MIXERCONTROL_CT_UNITS_PERCENT);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_SLIDER = (MIXERCONTROL_CT_CLASS_SLIDER | MIXERCONTROL_CT_UNITS_SIGNED);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_PAN = (MIXERCONTROL_CONTROLTYPE_SLIDER + 1);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_QSOUNDPAN = (MIXERCONTROL_CONTROLTYPE_SLIDER + 2);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_FADER = (MIXERCONTROL_CT_CLASS_FADER | MIXERCONTROL_CT_UNITS_UNSIGNED);
        /// <summary>
        /// VOLUME is the control that every case of SetControlValue writes, whether for speakers,
        /// wave output or the microphone.
        /// </summary>
        public const UInt32 MIXERCONTROL_CONTROLTYPE_VOLUME = (MIXERCONTROL_CONTROLTYPE_FADER + 1);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_BASS = (MIXERCONTROL_CONTROLTYPE_FADER + 2);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_TREBLE = (MIXERCONTROL_CONTROLTYPE_FADER + 3);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_EQUALIZER = (MIXERCONTROL_CONTROLTYPE_FADER + 4);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_SINGLESELECT = (MIXERCONTROL_CT_CLASS_LIST | MIXERCONTROL_CT_SC_LIST_SINGLE | MIXERCONTROL_CT_UNITS_BOOLEAN);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_MUX = (MIXERCONTROL_CONTROLTYPE_SINGLESELECT + 1);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_MULTIPLESELECT = (MIXERCONTROL_CT_CLASS_LIST | MIXERCONTROL_CT_SC_LIST_MULTIPLE | MIXERCONTROL_CT_UNITS_BOOLEAN);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_MIXER = (MIXERCONTROL_CONTROLTYPE_MULTIPLESELECT + 1);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_MICROTIME = (MIXERCONTROL_CT_CLASS_TIME | MIXERCONTROL_CT_SC_TIME_MICROSECS | MIXERCONTROL_CT_UNITS_UNSIGNED);
        public const UInt32 MIXERCONTROL_CONTROLTYPE_MILLITIME = (MIXERCONTROL_CT_CLASS_TIME | MIXERCONTROL_CT_SC_TIME_MILLISECS | MIXERCONTROL_CT_UNITS_UNSIGNED);
        #endregion

        #region Public Consts
        private const UInt32 INVALID_ID = 0xFFFFFFFF;
        /// <summary>
        /// Sentinel for a mixer without a usable device; both setters test it before any native
        /// call, so such a mixer returns false without calling into the DLL.
        /// </summary>
        private const int INVALID_DEVICE_ID = Int32.MaxValue;
        public const UInt32 MAX_VALUE = UInt32.MaxValue;
        #endregion

        #region Private Members
        /// <summary>
        /// Set by a constructor and not changed by any other member shown here.
        /// </summary>
        private Int32 _deviceID = INVALID_DEVICE_ID;
        #endregion

        /// <summary>
        /// Create Mixer according to the WavePlayerRecorder
        /// </summary>
        public Mixer()
        {
            //Get ID according to the player
            WavePlayerRecorder player = new WavePlayerRecorder(WavePlayerRecorder.eConfig.cPlayer);
            // Only a successful Init supplies an id. On failure _deviceID keeps INVALID_DEVICE_ID
            // instead of throwing, so the problem only shows up later as false results. The player
            // is used only for this lookup and is not kept.
            if (player.Init())
            {
                _deviceID = player.SystemID;
            }
        }

        /// <summary>
        /// Create Mixer according to deviceID
        /// </summary>
        /// <param name="deviceID"></param>
        public Mixer(Int32 deviceID)
        {
            // The id is stored as given, without any check; passing Int32.MaxValue makes this
            // mixer behave like one whose player failed to initialise.
            _deviceID = deviceID;
        }

        /// <summary>
        /// percentage is a fraction of the control's maximum, not 0 to 100: with a maximum of
        /// 65535, 0.5 gives 32767.5, and the UInt32 cast truncates it to 32767. Returns true only
        /// when the device id is valid, the control has a mapping, the microphone unmute succeeds
        /// for cMic and the native setter succeeds.
        /// </summary>
        public bool SetControlValue(eControl control, double percentage)
        {
            bool result = false;
            //If got valid ID
            if (INVALID_DEVICE_ID != _deviceID)
            {
                // UInt32.MaxValue means that no control was chosen; an eControl value without a
                // case leaves ctrl at it, and the method returns false without any native call.
                UInt32 src = UInt32.MaxValue;
                UInt32 dst = UInt32.MaxValue;
                UInt32 ctrl = UInt32.MaxValue;
                switch (control)
                {
                    case eControl.cVolume:
                        {
                            //select volume of the system
                            src = Mixer.NO_SOURCE;
                            dst = MIXERLINE_COMPONENTTYPE_DST_SPEAKERS;
                            ctrl = MIXERCONTROL_CONTROLTYPE_VOLUME;
                            break;
                        }
                    case eControl.cWave:
                        {
                            //select volume of the wave
                            src = MIXERLINE_COMPONENTTYPE_SRC_WAVEOUT;
                            dst = MIXERLINE_COMPONENTTYPE_DST_SPEAKERS;
                            ctrl = MIXERCONTROL_CONTROLTYPE_VOLUME;
                            break;
                        }
                    case eControl.cMic:
                        {
                            //Select volume of the mic
                            src = MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE;
                            // The microphone is addressed under the WaveIn destination, the same
                            // triple apart from control type that EnableControl uses for its mute,
                            // so both calls reach the same source line.
                            dst = MIXERLINE_COMPONENTTYPE_DST_WAVEIN;
                            ctrl = MIXERCONTROL_CONTROLTYPE_VOLUME;
                            break;
                        }
                }
                //If got valid control
                if (UInt32.MaxValue != ctrl)
                {
                    // For the microphone, the mute control on the WaveIn line is switched off first.
                    // If that call fails, the level is not written.
                    if (Mixer.eControl.cMic == control)
                    {
                        result = EnableControl(control, false);
                    }
                    else
                    {
                        result = true;
                    }

                    if (result)
                    {
                        //get maximum value of the control
                        UInt32 maxVal = GetMixerControlMaxValue(_deviceID, dst, src, ctrl);

                        //set value
                        result = SetMixerControlValue(_deviceID, dst, src, ctrl, (UInt32)(maxVal * percentage));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only cMic has a mapping, to the MUTE control of the microphone source on WaveIn, and
        /// enable is written as the mute state. cVolume and cWave leave ctrl at UInt32.MaxValue and
        /// return false without calling native code.
        /// </summary>
        public bool EnableControl(eControl control, bool enable)
        {
            bool result = false;
            //If got valid ID
            if (INVALID_DEVICE_ID != _deviceID)
            {
                UInt32 src = UInt32.MaxValue;
                UInt32 dst = UInt32.MaxValue;
                UInt32 ctrl = UInt32.MaxValue;
                switch (control)
                {
                    case eControl.cMic:
                        {
                            //Select mute of the mic
                            src = MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE;
                            dst = MIXERLINE_COMPONENTTYPE_DST_WAVEIN;
                            ctrl = MIXERCONTROL_CONTROLTYPE_MUTE;
                            break;
                        }
                }
                //If got valid control
                if (UInt32.MaxValue != ctrl)
                {
                    // The result is exactly the native return value; no retry is made.
                    result = EnableMixerControl(_deviceID, dst, src, ctrl, enable);
                }
            }
            return result;
        }

        /// <summary>
        /// Each value must have a case in SetControlValue, or setting it returns false.
        /// </summary>
        public enum eControl
        {
            /// <summary>
            /// The values are used only as switch labels, so their numeric order carries no
            /// meaning.
            /// </summary>
            cVolume,
            cWave,
            cMic
        };

    }
}
