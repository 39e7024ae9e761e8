/*
 * Wraps one shared serial pod connection behind static calls. Initialize builds the stream on a
 * chosen port, hands it MessageReceived as its message callback and awaits the stream's own
 * start-up. Every later call checks Initialized first and returns without doing anything while no
 * stream exists. The filter and gain helpers compare the stream's current left and right values
 * with the target and skip writes that would change nothing, while SetAttenuation wraps each write
 * in a mute. TranslateKey maps PodKey values to two-letter codes and back; the reverse lookup uses
 * a dictionary that is filled the first time Initialize runs.
 */
using RALNOFEN.Settings;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using UnityEngine;

namespace Stimuli.Pod
{
    public static class PodManager
    {
        #region Static Properties and Variables
        // The one and only pod object that is instantiated in this static class
        private static SerialPodStream podStream = null;

        // Set while the pod is actively being used.
        private static bool _podInUse = false;
        #endregion /Static Properties and Variables

        /// <summary>
        /// Derived only from podStream, so it turns false as soon as Release or a failed Initialize
        /// clears the stream.
        /// </summary>
        public static bool Initialized
        {
            get { return podStream != null; }
        }

        public static string[] GetPorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Returns true straight away when a stream already exists, even if port names a different
        /// port. Otherwise the reverse key dictionary is filled before the stream is built. A false
        /// result or any exception disposes and clears the stream, so Initialized stays false and a
        /// later call can retry.
        /// </summary>
        public static async Task<bool> Initialize(string port)
        {
            if (Initialized)
                return true;

            // Populate our key deserialization dictionary.
            PopulateDictionary();

            try
            {
                // Create our pod stream backend
                podStream = new SerialPodStream(port, MessageReceived, BaseSettingsMenu.GetSettingBool("PodLogging"));

                // Initialize our pod
                bool success = await podStream.Initialize();

                // Return the initialization result.  
                if (success)
                    return true;

                // If not, cleanup our pod stream.
                if (podStream != null)
                {
                    podStream.Dispose();
                    podStream = null;
                }
            }
            catch (Exception e)
            {
                Debug.Log(string.Format("Exception: {0}", e));
                podStream?.Dispose();
                podStream = null;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when no stream exists. The key dictionary is kept, so a later Initialize
        /// skips refilling it.
        /// </summary>
        public static void Release()
        {
            if(podStream != null)
            {
                podStream.Dispose();
                podStream = null;
            }
        }

        /// <summary>
        /// Callback given to the stream. For a multi-line message, GetMessage joins the lines with
        /// newlines, so the log shows them on separate lines.
        /// </summary>
        public static void MessageReceived(SerialMessage message)
        {
            Debug.Log("Pod Message: " + message.GetMessage());
        } 

        /// <summary>
        /// Setting true while uninitialized logs an error and stores false instead. Setting false
        /// is always accepted, and the getter does not recheck Initialized.
        /// </summary>
        public static bool PodInUse
        {
            get
            {
                return _podInUse;
            }
            set
            {
                if(value && !Initialized)
                {
                    Debug.LogError("Pod Not Initialized.");
                    _podInUse = false;
                }
                else
                {
                    _podInUse = value;
                }
            }
        }

        #region Helper Methods
        /// <summary>
        /// Maps two-letter codes back to PodKey values. It stays empty until Initialize first runs,
        /// so before then TranslateKey(string) logs an error and returns MAX for every code.
        /// </summary>
        static readonly Dictionary<string, PodKey> podKeyDeserializationDict = new Dictionary<string, PodKey>();

        /// <summary>
        /// Runs its loop only once, because the Count check skips later calls. The loop steps
        /// through each enum value from FirmwareVersion up to but excluding MAX. Add throws on a
        /// repeated code, so each value in that range must translate to a distinct string.
        /// </summary>
        private static void PopulateDictionary()
        {
            if (podKeyDeserializationDict.Count > 0)
                return;

            for (PodKey i = PodKey.FirmwareVersion; i < PodKey.MAX; ++i)
                podKeyDeserializationDict.Add(TranslateKey(i), i);
        }

        /// <summary>
        /// Does nothing before Initialize; otherwise it awaits the stream's own dump.
        /// </summary>
        public static async Task DumpInfo()
        {
            if (!Initialized)
                return;

            await podStream.DumpInfo();
        }

        /// <summary>
        /// Puts both channels on filter type 2 and sets both filter frequencies to the frequency
        /// truncated toward zero. When either type had to change, both frequencies are rewritten
        /// even if the stream already reports them; otherwise only a channel whose frequency
        /// differs is sent. Example: 1000.9 becomes 1000, and if both channels already report type
        /// 2 at 1000, nothing is sent.
        /// </summary>
        public static async Task PrepareToneFilter(double frequency)
        {
            if (!Initialized)
                return;

            bool updatedFilterType = false;

            if (podStream.LeftFilterType != 2)
            {
                updatedFilterType = true;
                await podStream.UpdateState(PodKey.LeftFilterType, 2, true);
            }

            if (podStream.RightFilterType != 2)
            {
                updatedFilterType = true;
                await podStream.UpdateState(PodKey.RightFilterType, 2, true);
            }

            int filterFreq = (int)frequency;
            if (updatedFilterType || podStream.LeftFilterFreq != filterFreq)
            {
                await podStream.UpdateState(PodKey.LeftFilterFreq, filterFreq, true);
            }

            if (updatedFilterType || podStream.RightFilterFreq != filterFreq)
            {
                await podStream.UpdateState(PodKey.RightFilterFreq, filterFreq, true);
            }
        }

        /// <summary>
        /// Same sequence as PrepareToneFilter, but with filter type 1.
        /// </summary>
        public static async Task PrepareNarrowbandFilter(double frequency)
        {
            if (!Initialized)
                return;

            bool updatedFilterType = false;

            if (podStream.LeftFilterType != 1)
            {
                updatedFilterType = true;
                await podStream.UpdateState(PodKey.LeftFilterType, 1, true);
            }

            if (podStream.RightFilterType != 1)
            {
                updatedFilterType = true;
                await podStream.UpdateState(PodKey.RightFilterType, 1, true);
            }

            int filterFreq = (int)frequency;
            if (updatedFilterType || podStream.LeftFilterFreq != filterFreq)
            {
                await podStream.UpdateState(PodKey.LeftFilterFreq, filterFreq, true);
            }

            if (updatedFilterType || podStream.RightFilterFreq != filterFreq)
            {
                await podStream.UpdateState(PodKey.RightFilterFreq, filterFreq, true);
            }
        }

        /// <summary>
        /// Only moves both channels to filter type 0; no frequency is written for this type.
        /// </summary>
        public static async Task PrepareBroadbandFilter()
        {
            if (!Initialized)
                return;

            if (podStream.LeftFilterType != 0)
            {
                await podStream.UpdateState(PodKey.LeftFilterType, 0, true);
            }

            if (podStream.RightFilterType != 0)
            {
                await podStream.UpdateState(PodKey.RightFilterType, 0, true);
            }
        }

        /// <summary>
        /// Scales to tenths, rounds and clamps into 0..1599. So 35.46 becomes 355, 200 becomes 1599
        /// and any negative value becomes 0; Math.Round rounds halves to even, so 0.25 becomes 2. A
        /// channel is muted around its attenuation write only if it was unmuted beforehand, and a
        /// channel that was already muted stays muted.
        /// </summary>
        public static async Task SetAttenuation(double attenuation)
        {
            if (!Initialized)
                return;

            int roundedAttenuationValue = RALNOFEN.Mathematics.GeneralMath.Clamp((int)Math.Round(attenuation * 10), 0, 1599);
            // Logs the requested value, not the rounded and clamped integer that is actually sent.
            Debug.Log(string.Format("Setting attenuation to {0} dB", attenuation));
            bool muted = podStream.LeftMute;
            if (!muted)
                await podStream.UpdateState(PodKey.LeftMute, true);
            await podStream.UpdateState(PodKey.LeftAttenuation, roundedAttenuationValue, true);
            if (!muted)
                await podStream.UpdateState(PodKey.LeftMute, false);

            muted = podStream.RightMute;
            if (!muted)
                await podStream.UpdateState(PodKey.RightMute, true);
            await podStream.UpdateState(PodKey.RightAttenuation, roundedAttenuationValue, true);
            if (!muted)
                await podStream.UpdateState(PodKey.RightMute, false);
        }

        /// <summary>
        /// Rounds to a whole number and doubles it, with no clamp: 3.4 gives 6, and 2.5 gives 4
        /// because halves round to even. Returns before logging when both channels already match.
        /// Otherwise it writes only the channels that differ, passing false as the last UpdateState
        /// argument where the other helpers pass true.
        /// </summary>
        public static async Task SetGain(double gain)
        {
            if (!Initialized)
                return;

            int roundedGainValue = 2 * (int)Math.Round(gain);
            if (podStream.LeftPreampGain == roundedGainValue && podStream.RightPreampGain == roundedGainValue)
                return;

            Debug.Log(string.Format("Setting gain to {0}", gain));

            if (podStream.LeftPreampGain != roundedGainValue)
                await podStream.UpdateState(PodKey.LeftPreampGain, roundedGainValue, false);

            if (podStream.RightPreampGain != roundedGainValue)
                await podStream.UpdateState(PodKey.RightPreampGain, roundedGainValue, false);
        }

        /// <summary>
        /// Forwards one raw key and value with no comparison against current state, so the write is
        /// sent even when the value already matches.
        /// </summary>
        public static async Task UpdatePodValue(PodKey key, int value)
        {
            if (!Initialized)
                return;

            await podStream.UpdateState(key, value, true);
        }

        /// <summary>
        /// Each listed key has its own two-letter code. Any other value, MAX included, logs an
        /// error and returns an empty string.
        /// </summary>
        public static string TranslateKey(PodKey key)
        {
            switch (key)
            {
                case PodKey.FirmwareVersion:
                    return "FV";
                case PodKey.RightMute:
                    return "RM";
                case PodKey.LeftMute:
                    return "LM";
                case PodKey.RightPulsing:
                    return "RP";
                case PodKey.LeftPulsing:
                    return "LP";
                case PodKey.RightSource:
                    return "RS";
                case PodKey.LeftSource:
                    return "LS";
                case PodKey.RightAttenuation:
                    return "RA";
                case PodKey.LeftAttenuation:
                    return "LA";
                case PodKey.RightFilterType:
                    return "RT";
                case PodKey.LeftFilterType:
                    return "LT";
                case PodKey.RightPreampGain:
                    return "RG";
                case PodKey.LeftPreampGain:
                    return "LG";
                case PodKey.RightFilterFreq:
                    return "RF";
                case PodKey.LeftFilterFreq:
                    return "LF";
                case PodKey.SineFreq:
                    return "SF";
                case PodKey.MicSelect:
                    return "MS";
                case PodKey.MemoryStoreIndex:
                    return "MI";
                case PodKey.MemoryStoreValue:
                    return "MV";
                case PodKey.MemoryAutoIndex:
                    return "MA";
                case PodKey.SetSync:
                    return "SS";
                case PodKey.PulsePresentTime:
                    return "PP";
                case PodKey.PulseMuteTime:
                    return "PM";
                case PodKey.LowerAttenuationLimit:
                    return "LL";
                case PodKey.UpperAttenuationLimit:
                    return "UL";
                case PodKey.SineFreqCal:
                    return "SC";
                case PodKey.RightFreqCal:
                    return "RC";
                case PodKey.LeftFreqCal:
                    return "LC";
                case PodKey.RightVUMeter:
                    return "RV";
                case PodKey.LeftVUMeter:
                    return "LV";
                case PodKey.DialCount:
                    return "DC";
                case PodKey.KeysRead:
                    return "KR";
                case PodKey.DialReset:
                    return "DR";
                default:
                    Debug.LogError(string.Format("Unexpected Podkey: {0}", key));
                    return "";
            }
        }

        /// <summary>
        /// After logging, returns PodKey.MAX as the not-found result, so callers have to check for
        /// MAX before using the key.
        /// </summary>
        public static PodKey TranslateKey(string key)
        {
            PodKey data;
            if (podKeyDeserializationDict.TryGetValue(key, out data))
                return data;

            Debug.LogError("Unexpected Podkey: " + key);
            return PodKey.MAX;
        }
        #endregion /Helper Methods

    }

}
