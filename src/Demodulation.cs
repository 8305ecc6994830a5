/*
 * Plays demodulated audio. An IQ stream from device 0 is FM- or AM-demodulated, scaled, low-pass
 * filtered and pushed into a NAudio buffer that a WaveOutEvent drains. NAudioPlay wraps the
 * playback side: construct it, call StartPlay, then call AddAudioData once per packet, which turns
 * float samples into 16-bit PCM. DSP_FMDemod and DSP_AMDemod differ only in centre frequency, bus
 * timeout, demodulator call and scale divisor. Each keeps a device handle, a demodulator handle
 * and a filter handle for its whole loop, which has no exit. Each redelivers its IQ profile after
 * recoverable bus errors.
 */
using System;
using static HtraApi;
using NAudio.Wave;

namespace HTRA_CSharp_Examples
{
    /// <summary>
    /// Playback wrapper: floats go in through AddAudioData and are queued as 16-bit PCM for the
    /// output device.
    /// </summary>
    public class NAudioPlay
    {
        /// <summary>
        /// Queue of PCM bytes; WaveFormat(sampleRate, channelCount) describes 16-bit PCM at the
        /// given rate.
        /// </summary>
        private BufferedWaveProvider bufferedWaveProvider;
        /// <summary>
        /// Pulls bytes from bufferedWaveProvider once Play has been called.
        /// </summary>
        private WaveOutEvent waveOutEvent;

        // Constructor to initialize BufferedWaveProvider and WaveOut.
        public NAudioPlay(int sampleRate, int channelCount)
        {
            bufferedWaveProvider = new BufferedWaveProvider
                (new WaveFormat(sampleRate,  channelCount));
            // When data arrives faster than it is played, the excess bytes are dropped instead of
            // AddSamples throwing.
            bufferedWaveProvider.DiscardOnBufferOverflow = true;
            waveOutEvent = new WaveOutEvent();
            // Binds the output to the buffered provider; this must come before Play.
            waveOutEvent.Init(bufferedWaveProvider);
        }

        // Start playing audio.
        public void StartPlay()
        {
            waveOutEvent.Play();
        }

        // Stop the playback of an audio.
        public void StopPlay()
        {
            waveOutEvent.Stop();
        }

        /// <summary>
        /// Returns min below the range, max above it, else value; for example, Clamp(5, 0, 3) gives
        /// 3.
        /// </summary>
        public static short Clamp(short value, short min, short max)
        {
            return (value < min) ? min : ((value > max) ? max : value);
        }

        // Convert floating-point data to binary data.
        private short[] FloatAudioToByteAudio(float[] floatAudioData)
        {
            short[] shortArray = new short[floatAudioData.Length];
            for (int i = 0; i < floatAudioData.Length; i++)
            {
                // Full-scale 1.0 maps to 32767. Example: 0.5 gives 16383.5, which the cast below
                // truncates to 16383.
                float sample = floatAudioData[i] * 32767f;
                // Limits to the short range before the cast, so 1.5 (49150.5) becomes 32767 rather
                // than wrapping.
                short sampleShort = (short)Math.Clamp(sample, -32768f, 32767f);
                shortArray[i] = sampleShort;
            }
            return shortArray;
        }

        // Add audio data.
        public void AddAudioData(float[] audioData)
        {
            // Two bytes per 16-bit sample.
            byte[] convertedBuffer = new byte[audioData.Length * 2];

            // Copies the raw bytes of the short array in the machine's byte order into the buffer.
            Buffer.BlockCopy(FloatAudioToByteAudio(audioData), 0, convertedBuffer, 0, convertedBuffer.Length);
            // Queues the whole packet; with DiscardOnBufferOverflow set, anything beyond the
            // buffer's capacity is dropped.
            bufferedWaveProvider.AddSamples(convertedBuffer, 0, convertedBuffer.Length);
        }

        // Release resources.
        public void Dispose()
        {
            // Stops playback before releasing the output device.
            waveOutEvent.Stop();
            waveOutEvent.Dispose();
        }
    }
    class Demodulation
    {
        /// <summary>
        /// Tunes to 101.1 MHz, FM-demodulates each IQ packet and plays it; the loop never ends.
        /// </summary>
        public void DSP_FMDemod()
        {
            // Open the device
            int status = 0;
            int devIdx = 0;
            // Configure initialization parameters
            BootProfile_TypeDef boot_prof = new BootProfile_TypeDef();
            boot_prof.DevicePowerSupply = DevicePowerSupply_TypeDef.DevicePowerSupply_USB;
            boot_prof.PhysicalInterface = PhysicalInterface_TypeDef.PhysicalInterface_USB;
            BootInfo_TypeDef boot_info = new BootInfo_TypeDef();
            IntPtr handle = IntPtr.Zero;
            status = Device_Open(ref handle, devIdx, ref boot_prof, ref boot_info);

            if (status == 0)
            {
                Console.WriteLine("Device is opened successfully");
            }
            else
            {
                switch (status)
                {
                    case HtraApi.Defines.ERR_USBPOWERSUPPLY_FAILED:
                        Console.WriteLine("Error - Check the device power supply, data cable connection and driver installation");
                        break;
                    case HtraApi.Defines.ERR_RF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("Error - RF calibration file is missing");
                        break;
                    case HtraApi.Defines.ERR_IF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("Error - IF calibration file is missing");
                        break;
                    case HtraApi.Defines.ERR_CONFIGURATION_FILE_MISSING:
                        Console.WriteLine("Error - Configuration file missing");
                        break;
                    case HtraApi.Defines.ERR_SPECIFICATION_FILE_MISSING:
                        Console.WriteLine("Error - Device specification file is missing");
                        break;
                    default:
                        Console.WriteLine("Return other errors！ Status = " + status);
                        break;
                }
                return;
            }
           
            // Parameter initialization
            IQStream_TypeDef iq_stream = new IQStream_TypeDef();
            IQS_Profile_TypeDef iqs_prof_in = new IQS_Profile_TypeDef();  
            IQS_Profile_TypeDef iqs_prof_out = new IQS_Profile_TypeDef();
            IQS_StreamInfo_TypeDef iqs_stream_info = new IQS_StreamInfo_TypeDef();

            // Initialize the configuration information
            IQS_ProfileDeInit(ref handle, ref iqs_prof_in);
            // Algorithm configuration information
            iqs_prof_in.CenterFreq_Hz = 1.011e8;
            iqs_prof_in.RefLevel_dBm = -40;
            // The Int8 format set here is what the loop passes back to ADM_FMDemod through
            // iq_stream.IQS_Profile.DataFormat.
            iqs_prof_in.DecimateFactor = 512;
            iqs_prof_in.DataFormat = DataFormat_TypeDef.DataFormat_Int8;
            iqs_prof_in.TriggerMode = TriggerMode_TypeDef.TriggerMode_SingleShot;
            iqs_prof_in.TriggerSource = IQS_TriggerSource_TypeDef.IQS_TriggerSource_SOFT;
            iqs_prof_in.BusTimeout_ms = 7000;

            // Configration delivery
            status = IQS_Configuration(ref handle, ref iqs_prof_in, ref iqs_prof_out, ref iqs_stream_info);

            // On failure the device is closed before returning.
            if (status == 0)
            {
                Console.WriteLine("configuration delievery succeeded");

            }
            else
            {
                Console.WriteLine("SWP_Configuration call is incorrect,Status = " + status);
                // Close the device
                Device_Close(ref handle);
                return;
            }

            IntPtr admHandle = IntPtr.Zero;
            // Opened once and reused for every packet in the loop.
            ADM_Open(ref admHandle);
            // Both buffers take PacketSamples from IQS_Configuration; iqSampleData receives
            // demodulator output and AudioDataF receives the filter output, so each packet adds
            // PacketSamples·2 bytes to the player.
            float[] iqSampleData = new float[iqs_stream_info.PacketSamples];

            float[] AudioDataF = new float[iqs_stream_info.PacketSamples];
            IntPtr dspHandel = IntPtr.Zero;
            DSP_Open(ref dspHandel);
            Filter_TypeDef filter = new Filter_TypeDef();
            // Resets the filter to defaults before the four fields below are set.
            DSP_LPF_DeInit(ref filter);
            filter.As = 90.0f;
            filter.fc = 0.025f;
            filter.n = 90;
            filter.mu = 0.0f;
            // The same struct is passed as input and output, so whatever settings come back
            // replace the requested ones.
            DSP_LPF_Configuration(ref dspHandel, ref filter, ref filter);
            // The player rate is the constant 240000 Hz mono and is not derived from IQSampleRate.
            NAudioPlay nplayer = new NAudioPlay(240000, 1);
            // Playback starts before any packet is queued.
            nplayer.StartPlay();
            // Start trigger
            status = IQS_BusTriggerStart(ref handle);

            while (true)
            {
                // Get a frame of IQ stream
                status = IQS_GetIQStream_PM1(ref handle, ref iq_stream);
                // Demodulation runs before status is checked, but iqSampleData is only used in the
                // success branch below.
                ADM_FMDemod(ref admHandle, iq_stream.AlternIQStream, iq_stream.IQS_Profile.DataFormat, iqs_stream_info.PacketSamples,
                           iq_stream.IQS_StreamInfo.IQSampleRate, false, iqSampleData);
                if (status == 0)
                {
                    // Audio Data
                    for (int i = 0; i < iqs_stream_info.PacketSamples; i++)
                    {
                        // Scales demodulator output towards the ±1 range that AddAudioData
                        // expects. Example: 140000 / 280000 = 0.5, which maps to about 16383 if
                        // the filter passes it unchanged.
                        iqSampleData[i] = iqSampleData[i] / 280000;
                    }

                    // Reads iqSampleData and writes the filtered samples to AudioDataF.
                    DSP_LPF_Execute_Real(ref dspHandel, iqSampleData, AudioDataF);
                    nplayer.AddAudioData(AudioDataF);
                    
                }
                else
                {
                    // 异常处理
                    switch (status)
                    {
                        // Redelivers the unchanged profile, which refreshes iqs_stream_info; the
                        // arrays allocated earlier keep their length.
                        case HtraApi.Defines.ERR_SERIAL_NUM_MISMATCH:
                            Console.WriteLine("Error - Bus communication error");
                            //Reconfigure and empty device command in the queue
                            status = IQS_Configuration(ref handle, ref iqs_prof_in, ref iqs_prof_out, ref iqs_stream_info);
                            break;
                        case HtraApi.Defines.ERR_BAD_MEASUREMENT_PACKET:
                            Console.WriteLine("Error - The data content is incorrect");
                            // The packet returned by the IF interface can not be parsed,reconfigure it and empty device command queue
                            status = IQS_Configuration(ref handle, ref iqs_prof_in, ref iqs_prof_out, ref iqs_stream_info);
                            break;
                        // Only logged; the next iteration reads again.
                        case HtraApi.Defines.ERR_DATA_TRANSFER_TIMEOUT:
                            Console.WriteLine("Warning - Get data timed out, check if the trigger source is triggered normally");
                            break;
                        // not abnormal
                        case HtraApi.Defines.ERR_IQ_SATURATION:
                            Console.WriteLine("WARNING - IF saturation is recommended to be reconfigured, reference level <= signal power");
                            break;
                        // Temperature and device-state warnings are only logged; nothing is
                        // reconfigured.
                        case HtraApi.Defines.WAR_TEMPERATURE_TRANSIENT:
                            Console.WriteLine("Warning - The current device temperature has changed significantly relative to the configured temperature, and it is recommended to reconfigure \n");
                            break;
                        case HtraApi.Defines.WAR_DEVICE_STATE:
                            Console.WriteLine("Warning - There may be an anomaly in the hardware status of the device and reconfiguration is recommended\n");
                            break;
                        // Unlisted codes print no message of their own, but the status line below
                        // still appears.
                        default:
                            break;
                    }
                    // Printed for every failed read; after the two reconfigure cases it shows the
                    // status of the reconfiguration, not of the read.
                    Console.WriteLine("Status = " + status);
                    
                }
            }
        }
        /// <summary>
        /// Same flow as DSP_FMDemod, tuned to 97.6 MHz with AM demodulation and its own scale
        /// divisor.
        /// </summary>
        public void DSP_AMDemod()
        {
            // Open the device
            int status = 0;
            int devIdx = 0;
            // Configure initialization parameters
            BootProfile_TypeDef boot_prof = new BootProfile_TypeDef();
            boot_prof.DevicePowerSupply = DevicePowerSupply_TypeDef.DevicePowerSupply_USB;
            boot_prof.PhysicalInterface = PhysicalInterface_TypeDef.PhysicalInterface_USB;
            BootInfo_TypeDef boot_info = new BootInfo_TypeDef();
            IntPtr handle = IntPtr.Zero;
            status = Device_Open(ref handle, devIdx, ref boot_prof, ref boot_info);

            if (status == 0)
            {
                Console.WriteLine("Device is opened successfully");
            }
            else
            {
                switch (status)
                {
                    case HtraApi.Defines.ERR_USBPOWERSUPPLY_FAILED:
                        Console.WriteLine("Error - Check the device power supply, data cable connection and driver installation");
                        break;
                    case HtraApi.Defines.ERR_RF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("Error - RF calibration file is missing");
                        break;
                    case HtraApi.Defines.ERR_IF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("Error - IF calibration file is missing");
                        break;
                    case HtraApi.Defines.ERR_CONFIGURATION_FILE_MISSING:
                        Console.WriteLine("Error - Configuration file missing");
                        break;
                    case HtraApi.Defines.ERR_SPECIFICATION_FILE_MISSING:
                        Console.WriteLine("Error - Device specification file is missing");
                        break;
                    default:
                        Console.WriteLine("Return other errors！ Status = " + status);
                        break;
                }
                return;
            }

            // Parameter initialization
            IQStream_TypeDef iq_stream = new IQStream_TypeDef();
            IQS_Profile_TypeDef iqs_prof_in = new IQS_Profile_TypeDef();
            IQS_Profile_TypeDef iqs_prof_out = new IQS_Profile_TypeDef();
            IQS_StreamInfo_TypeDef iqs_stream_info = new IQS_StreamInfo_TypeDef();

            // Initialize the configuration information
            IQS_ProfileDeInit(ref handle, ref iqs_prof_in);
            // Algorithm configuration information
            iqs_prof_in.CenterFreq_Hz = 9.76e7;
            iqs_prof_in.RefLevel_dBm = -40;
            iqs_prof_in.DecimateFactor = 512;
            iqs_prof_in.DataFormat = DataFormat_TypeDef.DataFormat_Int8;
            iqs_prof_in.TriggerMode = TriggerMode_TypeDef.TriggerMode_SingleShot;
            iqs_prof_in.TriggerSource = IQS_TriggerSource_TypeDef.IQS_TriggerSource_SOFT;
            // 50000 ms here versus 7000 ms in the FM path; it is the only profile field that
            // differs apart from the centre frequency.
            iqs_prof_in.BusTimeout_ms = 50000;

            // Configration delivery
            status = IQS_Configuration(ref handle, ref iqs_prof_in, ref iqs_prof_out, ref iqs_stream_info);

            if (status == 0)
            {
                Console.WriteLine("configuration delievery succeeded");

            }
            else
            {
                Console.WriteLine("SWP_Configuration call is incorrect,Status = " + status);
                // Close the device
                Device_Close(ref handle);
                return;
            }

            IntPtr admHandle = IntPtr.Zero;
            ADM_Open(ref admHandle);
            float[] iqSampleData = new float[iqs_stream_info.PacketSamples];

            float[] AudioDataF = new float[iqs_stream_info.PacketSamples];
            IntPtr dspHandel = IntPtr.Zero;
            DSP_Open(ref dspHandel);
            Filter_TypeDef filter = new Filter_TypeDef();
            DSP_LPF_DeInit(ref filter);
            filter.As = 90.0f;
            filter.fc = 0.025f;
            filter.n = 90;
            filter.mu = 0.0f;
            DSP_LPF_Configuration(ref dspHandel, ref filter, ref filter);
            NAudioPlay nplayer = new NAudioPlay(240000, 1);
            nplayer.StartPlay();
            // Start trigger
            status = IQS_BusTriggerStart(ref handle);

            while (true)
            {
                // Get a frame of IQ stream
                status = IQS_GetIQStream_PM1(ref handle, ref iq_stream);
                // Unlike the FM call it takes no boolean argument; it fills iqSampleData with the
                // same length.
                ADM_AMDemod(ref admHandle, iq_stream.AlternIQStream, iq_stream.IQS_Profile.DataFormat, iqs_stream_info.PacketSamples,
                            iq_stream.IQS_StreamInfo.IQSampleRate,iqSampleData);
                if (status == 0)
                {
                    // Audio Data
                    for (int i = 0; i < iqs_stream_info.PacketSamples; i++)
                    {
                        // Divisor for the AM output level. Example: 14 / 28 = 0.5, about 16383
                        // after PCM conversion if the filter passes it unchanged.
                        iqSampleData[i] = iqSampleData[i] / 28;
                    }

                    DSP_LPF_Execute_Real(ref dspHandel, iqSampleData, AudioDataF);
                    nplayer.AddAudioData(AudioDataF);
                    
                }
                else
                {
                    // 异常处理
                    switch (status)
                    {
                        // Same recovery as the FM path: the unchanged profile is redelivered and
                        // status takes its result.
                        case HtraApi.Defines.ERR_SERIAL_NUM_MISMATCH:
                            Console.WriteLine("Error - Bus communication error");
                            //Reconfigure and empty device command in the queue
                            status = IQS_Configuration(ref handle, ref iqs_prof_in, ref iqs_prof_out, ref iqs_stream_info);
                            break;
                        case HtraApi.Defines.ERR_BAD_MEASUREMENT_PACKET:
                            Console.WriteLine("Error - The data content is incorrect");
                            // The packet returned by the IF interface can not be parsed,reconfigure it and empty device command queue
                            status = IQS_Configuration(ref handle, ref iqs_prof_in, ref iqs_prof_out, ref iqs_stream_info);
                            break;
                        case HtraApi.Defines.ERR_DATA_TRANSFER_TIMEOUT:
                            Console.WriteLine("Warning - Get data timed out, check if the trigger source is triggered normally");
                            break;
                        // not abnormal
                        case HtraApi.Defines.ERR_IQ_SATURATION:
                            Console.WriteLine("WARNING - IF saturation is recommended to be reconfigured, reference level <= signal power");
                            break;
                        case HtraApi.Defines.WAR_TEMPERATURE_TRANSIENT:
                            Console.WriteLine("Warning - The current device temperature has changed significantly relative to the configured temperature, and it is recommended to reconfigure \n");
                            break;
                        case HtraApi.Defines.WAR_DEVICE_STATE:
                            Console.WriteLine("Warning - There may be an anomaly in the hardware status of the device and reconfiguration is recommended\n");
                            break;
                        default:
                            break;
                    }
                    Console.WriteLine("Status = " + status);

                }
            }
        }
    }
}
