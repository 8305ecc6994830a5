// Stand-in for the analyzer's HtraApi library and for the analyzer itself, which can't be had here.
// The simulated device answers from its settings (HTRA_* environment variables, see README.md).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Simulates the analyzer in process instead of reaching hardware: calls compute their answers from
/// the settings read once when the class is first used, a thermal-noise model with a random ripple,
/// and sleeps that imitate acquisition time. The open calls hand out small integer handles from a
/// locked dictionary, and calls that take a handle look up their state there (a device, a
/// demodulator or a filter), returning the invalid-call code when the handle is closed or leads to
/// state of another kind. A configuration call has to come before sweeps or triggers, which
/// otherwise fail on a zero point or sample count. A trigger then arms a packet count that each
/// read spends, and a read with none left waits out the timeout and returns the transfer-timeout
/// code. IQ packets reuse one pinned buffer per device, so a returned pointer holds its samples
/// only until the next read on that device, and the demodulators copy from it before working.
/// </summary>
public class HtraApi
{
    public class Defines
    {
        public const int ERR_USBPOWERSUPPLY_FAILED = -1;
        public const int ERR_RF_CALIBRATION_FILE_MISSING = -3;
        public const int ERR_IF_CALIBRATION_FILE_MISSING = -4;
        public const int ERR_CONFIGURATION_FILE_MISSING = -5;
        public const int ERR_SPECIFICATION_FILE_MISSING = -6;
        public const int ERR_SERIAL_NUM_MISMATCH = -8;
        public const int ERR_BAD_MEASUREMENT_PACKET = -9;
        public const int ERR_DATA_TRANSFER_TIMEOUT = -10;
        public const int ERR_IQ_SATURATION = -12;
        public const int WAR_TEMPERATURE_TRANSIENT = -14;
        public const int WAR_DEVICE_STATE = -15;
    }

    // Returned for a closed or zero handle and for arguments the call can't use.
    const int InvalidCall = -2;

    public enum DevicePowerSupply_TypeDef { DevicePowerSupply_USB }
    public enum PhysicalInterface_TypeDef { PhysicalInterface_USB }
    public enum RBWMode_TypeDef { STD }
    public enum SWP_FreqAssignment_TypeDef { SWP_FreqAssignment_StartStop, SWP_FreqAssignment_CenterSpan }
    public enum SWPApplication_TypeDef { SWPApplication_FreqSpec }
    public enum SmoothMethod_TypeDef { SmoothMethod_UnWeight }
    public enum ASG_Mode_TypeDef { ASG_Mode_CW }
    public enum ASG_Port_TypeDef { ASG_Port_RF1 }
    public enum TriggerMode_TypeDef { TriggerMode_SingleShot }
    public enum DET_TriggerSource_TypeDef { DET_TriggerSource_SOFT }
    public enum IQS_TriggerSource_TypeDef { IQS_TriggerSource_SOFT }
    public enum DataFormat_TypeDef { DataFormat_Int8 }

    public struct BootProfile_TypeDef
    {
        public DevicePowerSupply_TypeDef DevicePowerSupply;
        public PhysicalInterface_TypeDef PhysicalInterface;
    }

    public struct DeviceInfo_TypeDef
    {
        public UInt64 DeviceUID;
        public UInt16 Model;
        public UInt32 MFWVersion;
        public UInt32 FFWVersion;
    }

    public struct BootInfo_TypeDef
    {
        public DeviceInfo_TypeDef DeviceInfo;
        public UInt32 BusSpeed;
    }

    public struct DeviceState_TypeDef
    {
        public Int16 Temperature;
    }

    public struct MeasAuxInfo_TypeDef
    {
    }

    public struct SWP_Profile_TypeDef
    {
        public double StartFreq_Hz;
        public double StopFreq_Hz;
        public double CenterFreq_Hz;
        public double Span_Hz;
        public double RBW_Hz;
        public RBWMode_TypeDef RBWMode;
        public SWP_FreqAssignment_TypeDef FreqAssignment;
    }

    public struct SWP_TraceInfo_TypeDef
    {
        public int FullsweepTracePoints;
        public int PartialsweepTracePoints;
        public int TotalHops;
    }

    public struct ASG_Profile_TypeDef
    {
        public double CenterFreq_Hz;
        public double Level_dBm;
        public ASG_Mode_TypeDef Mode;
        public ASG_Port_TypeDef Port;
    }

    public struct ASG_Info_TypeDef
    {
    }

    public struct DET_Profile_TypeDef
    {
        public double CenterFreq_Hz;
        public double RefLevel_dBm;
        public int DecimateFactor;
        public DET_TriggerSource_TypeDef TriggerSource;
        public TriggerMode_TypeDef TriggerMode;
    }

    public struct DET_StreamInfo_TypeDef
    {
        public int PacketSamples;
    }

    public struct DET_TriggerInfo_TypeDef
    {
    }

    public struct IQS_Profile_TypeDef
    {
        public double CenterFreq_Hz;
        public double RefLevel_dBm;
        public int DecimateFactor;
        public DataFormat_TypeDef DataFormat;
        public TriggerMode_TypeDef TriggerMode;
        public IQS_TriggerSource_TypeDef TriggerSource;
        public int BusTimeout_ms;
    }

    public struct IQS_StreamInfo_TypeDef
    {
        public int PacketSamples;
        public double IQSampleRate;
    }

    public struct IQStream_TypeDef
    {
        public IntPtr AlternIQStream;
        public IQS_Profile_TypeDef IQS_Profile;
        public IQS_StreamInfo_TypeDef IQS_StreamInfo;
    }

    public struct Filter_TypeDef
    {
        public int n;
        public float fc;
        public float As;
        public float mu;
    }

    // Settings: the analyzer on USB index 0 (0: none attached) and the signal at its RF input.
    static readonly UInt16 DeviceModel = (UInt16)Setting("HTRA_DEVICE_MODEL", 94);
    static readonly double Signal_Hz = Setting("HTRA_SIGNAL_HZ", double.NaN); // NaN: noise only
    static readonly double Signal_dBm = Setting("HTRA_SIGNAL_DBM", -30);
    static readonly double SignalAudio_Hz = Setting("HTRA_SIGNAL_AUDIO_HZ", 1000);
    static readonly double SignalFMDeviation_Hz = Setting("HTRA_SIGNAL_FM_DEV_HZ", 0);
    static readonly double SignalAMDepth = Setting("HTRA_SIGNAL_AM_DEPTH", 0);

    static double Setting(string Name, double Unset)
    {
        string value = Environment.GetEnvironmentVariable(Name);
        return string.IsNullOrEmpty(value) ? Unset : double.Parse(value, CultureInfo.InvariantCulture);
    }

    // Thermal noise at the input, and the parts of a sweep.
    const double NoiseDensity_dBmHz = -160;
    const double HopWidth_Hz = 100e6;
    const int FullSweepTime_ms = 100;
    // The span SWP_AutoSet gives for a spectrum: phase noise is read out to 10 MHz from the carrier.
    const double FreqSpecSpan_Hz = 25e6;

    // The detector's and the IQ stream's bandwidth is this rate over their DecimateFactor.
    const double ADCSampleRate_Hz = 122.88e6;
    const int DetectorPacketSamples = 8192; // at DecimateFactor 1
    const int DetectorTimeout_ms = 1000;
    const int IQPacketSamples = 8192;
    const double IQAcquisition_s = 10;
    const double Int8FullScale = 127; // at RefLevel_dBm

    // The noise floor in a bandwidth, in dBm, with a random ripple of up to 1 dB either way.
    static double NoiseFloor_dBm(double Bandwidth_Hz)
    {
        return NoiseDensity_dBmHz + 10 * Math.Log10(Bandwidth_Hz) + (2 * Random.Shared.NextDouble() - 1);
    }

    static double Milliwatt(double Level_dBm)
    {
        return Math.Pow(10, Level_dBm / 10);
    }

    // The level a sweep reads at a frequency: the signal through a Gaussian RBW filter, -3 dB at
    // RBW/2 from it, power-summed with the noise floor.
    static float SweepLevel(double Freq_Hz, double RBW_Hz)
    {
        double power = Milliwatt(NoiseFloor_dBm(RBW_Hz));
        if (!double.IsNaN(Signal_Hz))
        {
            double x = (Freq_Hz - Signal_Hz) / (RBW_Hz / 2);
            power += Milliwatt(Signal_dBm - 3 * x * x);
        }
        return (float)(10 * Math.Log10(power));
    }

    static bool InBand(double Center_Hz, double Bandwidth_Hz)
    {
        return Math.Abs(Signal_Hz - Center_Hz) <= Bandwidth_Hz / 2;
    }

    // The stand-in's version, packed as major << 16 | minor << 8 | revision.
    const int APIVersion = 1 << 16 | 0 << 8 | 0;

    // Open handles, each a number of its own that leads to the state behind it.
    static readonly Dictionary<IntPtr, object> Handles = new Dictionary<IntPtr, object>();
    static int LastHandle;

    static IntPtr NewHandle(object State)
    {
        lock (Handles)
        {
            IntPtr handle = (IntPtr)(++LastHandle);
            Handles[handle] = State;
            return handle;
        }
    }

    static T Lookup<T>(IntPtr Handle) where T : class
    {
        lock (Handles)
        {
            return Handles.TryGetValue(Handle, out object state) ? state as T : null;
        }
    }

    // The simulated analyzer behind a device handle.
    class SimulatedDevice
    {
        public DeviceInfo_TypeDef Info;
        public SWP_Profile_TypeDef Sweep;
        public SWP_TraceInfo_TypeDef Trace;
        public int NextHop;
        public DET_Profile_TypeDef Detector;
        public DET_StreamInfo_TypeDef DetectorStream;
        public int DetectorPackets;
        public IQS_Profile_TypeDef IQ;
        public IQS_StreamInfo_TypeDef IQInfo;
        public int IQPackets;
        public long IQSamplesSent;
        public Stopwatch IQClock = new Stopwatch();
        public double IQPhase;
        public sbyte[] IQBuffer;
    }

    public static int Get_APIVersion()
    {
        return APIVersion;
    }

    public static int Device_Open(ref IntPtr Device, int DeviceNum, ref BootProfile_TypeDef BootProfile, ref BootInfo_TypeDef BootInfo)
    {
        if (DeviceNum != 0 || DeviceModel == 0)
        {
            return Defines.ERR_USBPOWERSUPPLY_FAILED;
        }
        SimulatedDevice device = new SimulatedDevice();
        device.Info.Model = DeviceModel;
        device.Info.DeviceUID = 0x20C5_0000_0000_0000UL | (UInt64)DeviceModel << 16;
        device.Info.MFWVersion = 2 << 16 | 1 << 8 | 7;
        device.Info.FFWVersion = 3 << 16 | 4 << 8 | 0;
        Device = NewHandle(device);
        BootInfo.DeviceInfo = device.Info;
        BootInfo.BusSpeed = 5000; // USB 3.0, in Mbit/s
        return 0;
    }

    public static int Device_Close(ref IntPtr Device)
    {
        lock (Handles)
        {
            if (Lookup<SimulatedDevice>(Device) == null)
            {
                return InvalidCall;
            }
            Handles.Remove(Device);
        }
        Device = IntPtr.Zero;
        return 0;
    }

    public static int Device_QueryDeviceInfo_Realtime(ref IntPtr Device, ref DeviceInfo_TypeDef DeviceInfo)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null)
        {
            return InvalidCall;
        }
        DeviceInfo = device.Info;
        return 0;
    }

    public static int Device_QueryDeviceState_Realtime(ref IntPtr Device, ref DeviceState_TypeDef DeviceState)
    {
        if (Lookup<SimulatedDevice>(Device) == null)
        {
            return InvalidCall;
        }
        DeviceState.Temperature = 4250; // hundredths of a degree
        return 0;
    }

    public static int SWP_ProfileDeInit(ref IntPtr Device, ref SWP_Profile_TypeDef UserProfile_O)
    {
        if (Lookup<SimulatedDevice>(Device) == null)
        {
            return InvalidCall;
        }
        UserProfile_O.FreqAssignment = SWP_FreqAssignment_TypeDef.SWP_FreqAssignment_StartStop;
        UserProfile_O.StartFreq_Hz = 950e6;
        UserProfile_O.StopFreq_Hz = 1050e6;
        UserProfile_O.CenterFreq_Hz = 1e9;
        UserProfile_O.Span_Hz = 100e6;
        UserProfile_O.RBW_Hz = 100e3;
        UserProfile_O.RBWMode = RBWMode_TypeDef.STD;
        return 0;
    }

    // The profile as applied, with its frequencies made consistent, and the trace it gives: points
    // every RBW/2 from start to stop, swept in hops of HopWidth_Hz.
    static SWP_TraceInfo_TypeDef SweepTrace(ref SWP_Profile_TypeDef Profile)
    {
        if (Profile.FreqAssignment == SWP_FreqAssignment_TypeDef.SWP_FreqAssignment_CenterSpan)
        {
            Profile.StartFreq_Hz = Profile.CenterFreq_Hz - Profile.Span_Hz / 2;
            Profile.StopFreq_Hz = Profile.CenterFreq_Hz + Profile.Span_Hz / 2;
        }
        else
        {
            Profile.CenterFreq_Hz = (Profile.StartFreq_Hz + Profile.StopFreq_Hz) / 2;
            Profile.Span_Hz = Profile.StopFreq_Hz - Profile.StartFreq_Hz;
        }
        SWP_TraceInfo_TypeDef trace = new SWP_TraceInfo_TypeDef();
        trace.FullsweepTracePoints = (int)Math.Floor(Profile.Span_Hz / (Profile.RBW_Hz / 2) + 1e-6) + 1;
        trace.TotalHops = Math.Max(1, (int)Math.Ceiling(Profile.Span_Hz / HopWidth_Hz - 1e-6));
        trace.PartialsweepTracePoints = (trace.FullsweepTracePoints + trace.TotalHops - 1) / trace.TotalHops;
        return trace;
    }

    public static int SWP_Configuration(ref IntPtr Device, ref SWP_Profile_TypeDef UserProfile_I, ref SWP_Profile_TypeDef UserProfile_O, ref SWP_TraceInfo_TypeDef TraceInfo_O)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null)
        {
            return InvalidCall;
        }
        SWP_Profile_TypeDef profile = UserProfile_I;
        device.Trace = SweepTrace(ref profile);
        device.Sweep = profile;
        device.NextHop = 0;
        UserProfile_O = profile;
        TraceInfo_O = device.Trace;
        return 0;
    }

    // The profile with the span for the application around its center; a nonzero ReConfig applies it.
    public static int SWP_AutoSet(ref IntPtr Device, SWPApplication_TypeDef Application, ref SWP_Profile_TypeDef UserProfile_I, ref SWP_Profile_TypeDef UserProfile_O, ref SWP_TraceInfo_TypeDef TraceInfo_O, byte ReConfig)
    {
        if (Lookup<SimulatedDevice>(Device) == null)
        {
            return InvalidCall;
        }
        SWP_Profile_TypeDef profile = UserProfile_I;
        profile.Span_Hz = FreqSpecSpan_Hz;
        profile.StartFreq_Hz = profile.CenterFreq_Hz - profile.Span_Hz / 2;
        profile.StopFreq_Hz = profile.CenterFreq_Hz + profile.Span_Hz / 2;
        if (ReConfig != 0)
        {
            return SWP_Configuration(ref Device, ref profile, ref UserProfile_O, ref TraceInfo_O);
        }
        TraceInfo_O = SweepTrace(ref profile);
        UserProfile_O = profile;
        return 0;
    }

    // Points First to First + Count of the configured trace, at the start of the arrays.
    static void SweepPoints(SimulatedDevice Device, int First, int Count, double[] Freq_Hz, float[] PowerSpec_dBm)
    {
        for (int i = 0; i < Count; i++)
        {
            Freq_Hz[i] = Device.Sweep.StartFreq_Hz + (First + i) * (Device.Sweep.RBW_Hz / 2);
            PowerSpec_dBm[i] = SweepLevel(Freq_Hz[i], Device.Sweep.RBW_Hz);
        }
    }

    public static int SWP_GetFullSweep(ref IntPtr Device, double[] Freq_Hz, float[] PowerSpec_dBm, ref MeasAuxInfo_TypeDef MeasAuxInfo)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null || device.Trace.FullsweepTracePoints == 0)
        {
            return InvalidCall;
        }
        Thread.Sleep(FullSweepTime_ms);
        SweepPoints(device, 0, device.Trace.FullsweepTracePoints, Freq_Hz, PowerSpec_dBm);
        return 0;
    }

    public static int SWP_GetPartialSweep(ref IntPtr Device, double[] Freq_Hz, float[] PowerSpec_dBm, ref int HopIndex, ref int SweepPercentage, ref MeasAuxInfo_TypeDef MeasAuxInfo)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null || device.Trace.FullsweepTracePoints == 0)
        {
            return InvalidCall;
        }
        SWP_TraceInfo_TypeDef trace = device.Trace;
        HopIndex = device.NextHop;
        device.NextHop = (HopIndex + 1) % trace.TotalHops;
        SweepPercentage = (HopIndex + 1) * 100 / trace.TotalHops;
        int first = HopIndex * trace.PartialsweepTracePoints;
        Thread.Sleep(TimeSpan.FromMilliseconds((double)FullSweepTime_ms / trace.TotalHops));
        SweepPoints(device, first, Math.Min(trace.PartialsweepTracePoints, trace.FullsweepTracePoints - first), Freq_Hz, PowerSpec_dBm);
        return 0;
    }

    public static int ASG_ProfileDeInit(ref IntPtr Device, ref ASG_Profile_TypeDef UserProfile_O)
    {
        if (Lookup<SimulatedDevice>(Device) == null)
        {
            return InvalidCall;
        }
        UserProfile_O.CenterFreq_Hz = 1e9;
        UserProfile_O.Level_dBm = -30;
        UserProfile_O.Mode = ASG_Mode_TypeDef.ASG_Mode_CW;
        UserProfile_O.Port = ASG_Port_TypeDef.ASG_Port_RF1;
        return 0;
    }

    // Applies the generator's profile; its output shows as a line on standard error.
    public static int ASG_Configuration(ref IntPtr Device, ref ASG_Profile_TypeDef UserProfile_I, ref ASG_Profile_TypeDef UserProfile_O, ref ASG_Info_TypeDef ASG_Info)
    {
        if (Lookup<SimulatedDevice>(Device) == null)
        {
            return InvalidCall;
        }
        UserProfile_O = UserProfile_I;
        Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "ASG {0} {1} {2:F3} MHz {3:F2} dBm",
            UserProfile_O.Port.ToString().Substring("ASG_Port_".Length), UserProfile_O.Mode.ToString().Substring("ASG_Mode_".Length),
            UserProfile_O.CenterFreq_Hz / 1e6, UserProfile_O.Level_dBm));
        return 0;
    }

    public static int DET_ProfileDeInit(ref IntPtr Device, ref DET_Profile_TypeDef UserProfile_O)
    {
        if (Lookup<SimulatedDevice>(Device) == null)
        {
            return InvalidCall;
        }
        UserProfile_O.CenterFreq_Hz = 1e9;
        UserProfile_O.RefLevel_dBm = 0;
        UserProfile_O.DecimateFactor = 1;
        UserProfile_O.TriggerSource = DET_TriggerSource_TypeDef.DET_TriggerSource_SOFT;
        UserProfile_O.TriggerMode = TriggerMode_TypeDef.TriggerMode_SingleShot;
        return 0;
    }

    public static int DET_Configuration(ref IntPtr Device, ref DET_Profile_TypeDef UserProfile_I, ref DET_Profile_TypeDef UserProfile_O, ref DET_StreamInfo_TypeDef StreamInfo)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null || UserProfile_I.DecimateFactor < 1)
        {
            return InvalidCall;
        }
        device.Detector = UserProfile_I;
        device.DetectorStream.PacketSamples = Math.Max(1, DetectorPacketSamples / UserProfile_I.DecimateFactor);
        device.DetectorPackets = 0;
        UserProfile_O = device.Detector;
        StreamInfo = device.DetectorStream;
        return 0;
    }

    // A single-shot soft trigger starts one acquisition of one packet.
    public static int DET_BusTriggerStart(ref IntPtr Device)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null || device.DetectorStream.PacketSamples == 0)
        {
            return InvalidCall;
        }
        device.DetectorPackets = 1;
        return 0;
    }

    // The power in the detector's band (signal plus noise floor), as amplitudes where full scale is
    // the reference level; 10*log10(20*(p*ScaleFactor)^2) gives it in dBm.
    public static int DET_GetPowerStream(ref IntPtr Device, float[] PowerStream, ref float ScaleFactor, ref DET_TriggerInfo_TypeDef TriggerInfo, ref MeasAuxInfo_TypeDef MeasAuxInfo)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null)
        {
            return InvalidCall;
        }
        if (device.DetectorPackets == 0)
        {
            Thread.Sleep(DetectorTimeout_ms);
            return Defines.ERR_DATA_TRANSFER_TIMEOUT;
        }
        device.DetectorPackets--;
        DET_Profile_TypeDef profile = device.Detector;
        double bandwidth = ADCSampleRate_Hz / profile.DecimateFactor;
        bool signal = InBand(profile.CenterFreq_Hz, bandwidth);
        double fullScale = Milliwatt(profile.RefLevel_dBm);
        ScaleFactor = (float)(Math.Sqrt(fullScale / 20) / short.MaxValue);
        for (int i = 0; i < device.DetectorStream.PacketSamples; i++)
        {
            double power = Milliwatt(NoiseFloor_dBm(bandwidth)) + (signal ? Milliwatt(Signal_dBm) : 0);
            PowerStream[i] = (float)(Math.Sqrt(power / fullScale) * short.MaxValue);
        }
        return signal && Signal_dBm > profile.RefLevel_dBm ? Defines.ERR_IQ_SATURATION : 0;
    }

    public static int DET_BusTriggerStop(ref IntPtr Device)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null)
        {
            return InvalidCall;
        }
        device.DetectorPackets = 0;
        return 0;
    }

    public static int IQS_ProfileDeInit(ref IntPtr Device, ref IQS_Profile_TypeDef UserProfile_O)
    {
        if (Lookup<SimulatedDevice>(Device) == null)
        {
            return InvalidCall;
        }
        UserProfile_O.CenterFreq_Hz = 1e9;
        UserProfile_O.RefLevel_dBm = -20;
        UserProfile_O.DecimateFactor = 1;
        UserProfile_O.DataFormat = DataFormat_TypeDef.DataFormat_Int8;
        UserProfile_O.TriggerMode = TriggerMode_TypeDef.TriggerMode_SingleShot;
        UserProfile_O.TriggerSource = IQS_TriggerSource_TypeDef.IQS_TriggerSource_SOFT;
        UserProfile_O.BusTimeout_ms = 1000;
        return 0;
    }

    public static int IQS_Configuration(ref IntPtr Device, ref IQS_Profile_TypeDef UserProfile_I, ref IQS_Profile_TypeDef UserProfile_O, ref IQS_StreamInfo_TypeDef StreamInfo)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null || UserProfile_I.DecimateFactor < 1)
        {
            return InvalidCall;
        }
        device.IQ = UserProfile_I;
        device.IQInfo.PacketSamples = IQPacketSamples;
        device.IQInfo.IQSampleRate = ADCSampleRate_Hz / UserProfile_I.DecimateFactor;
        device.IQPackets = 0;
        UserProfile_O = device.IQ;
        StreamInfo = device.IQInfo;
        return 0;
    }

    // A single-shot soft trigger starts one acquisition of about IQAcquisition_s of samples.
    public static int IQS_BusTriggerStart(ref IntPtr Device)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null || device.IQInfo.PacketSamples == 0)
        {
            return InvalidCall;
        }
        device.IQPackets = (int)Math.Ceiling(IQAcquisition_s * device.IQInfo.IQSampleRate / device.IQInfo.PacketSamples);
        device.IQSamplesSent = 0;
        device.IQClock.Restart();
        return 0;
    }

    // The next packet at the pace of the sample rate: the signal at its offset from the center,
    // modulated by the audio tone, plus noise, as interleaved Int8 I and Q held until the next call.
    public static int IQS_GetIQStream_PM1(ref IntPtr Device, ref IQStream_TypeDef IQStream)
    {
        SimulatedDevice device = Lookup<SimulatedDevice>(Device);
        if (device == null)
        {
            return InvalidCall;
        }
        IQS_Profile_TypeDef profile = device.IQ;
        IQS_StreamInfo_TypeDef info = device.IQInfo;
        if (device.IQPackets == 0)
        {
            IQStream.AlternIQStream = IntPtr.Zero;
            Thread.Sleep(profile.BusTimeout_ms);
            return Defines.ERR_DATA_TRANSFER_TIMEOUT;
        }
        device.IQPackets--;
        double rate = info.IQSampleRate;
        TimeSpan wait = TimeSpan.FromSeconds((device.IQSamplesSent + info.PacketSamples) / rate) - device.IQClock.Elapsed;
        if (wait > TimeSpan.Zero)
        {
            Thread.Sleep(wait);
        }
        device.IQBuffer ??= GC.AllocateArray<sbyte>(2 * IQPacketSamples, true);
        bool signal = InBand(profile.CenterFreq_Hz, rate);
        double amplitude = signal ? Int8FullScale * Math.Sqrt(Milliwatt(Signal_dBm - profile.RefLevel_dBm)) : 0;
        double noise = Int8FullScale * Math.Sqrt(Milliwatt(NoiseFloor_dBm(rate) - profile.RefLevel_dBm) / 2);
        for (int i = 0; i < info.PacketSamples; i++)
        {
            double audio = Math.Cos(2 * Math.PI * SignalAudio_Hz * (device.IQSamplesSent + i) / rate);
            device.IQPhase = Math.IEEERemainder(device.IQPhase + 2 * Math.PI * (Signal_Hz - profile.CenterFreq_Hz + SignalFMDeviation_Hz * audio) / rate, 2 * Math.PI);
            double envelope = amplitude * (1 + SignalAMDepth * audio);
            device.IQBuffer[2 * i] = Int8Sample(envelope * Math.Cos(device.IQPhase) + noise * Gaussian());
            device.IQBuffer[2 * i + 1] = Int8Sample(envelope * Math.Sin(device.IQPhase) + noise * Gaussian());
        }
        device.IQSamplesSent += info.PacketSamples;
        IQStream.AlternIQStream = Marshal.UnsafeAddrOfPinnedArrayElement(device.IQBuffer, 0);
        IQStream.IQS_Profile = profile;
        IQStream.IQS_StreamInfo = info;
        return signal && Signal_dBm > profile.RefLevel_dBm ? Defines.ERR_IQ_SATURATION : 0;
    }

    // Rounded and clipped to full scale.
    static sbyte Int8Sample(double Value)
    {
        return (sbyte)Math.Clamp(Math.Round(Value), -Int8FullScale, Int8FullScale);
    }

    static double Gaussian()
    {
        return Math.Sqrt(-2 * Math.Log(1 - Random.Shared.NextDouble())) * Math.Cos(2 * Math.PI * Random.Shared.NextDouble());
    }

    // A demodulator's state: the last sample of the packet before, for the first phase step.
    class Demodulator
    {
        public bool HasLast;
        public double LastI, LastQ;
    }

    public static int ADM_Open(ref IntPtr AnalogMod)
    {
        AnalogMod = NewHandle(new Demodulator());
        return 0;
    }

    // Interleaved I and Q samples from a source pointer.
    static sbyte[] ReadIQ(IntPtr Source, int Samples)
    {
        byte[] raw = new byte[2 * Samples];
        Marshal.Copy(Source, raw, 0, raw.Length);
        return (sbyte[])(Array)raw;
    }

    // The instantaneous frequency in Hz, from the phase step between successive samples.
    public static int ADM_FMDemod(ref IntPtr AnalogMod, IntPtr Source, DataFormat_TypeDef DataFormat, int Samples, double SampleRate, bool Reset, float[] Destination)
    {
        Demodulator demodulator = Lookup<Demodulator>(AnalogMod);
        if (demodulator == null || Source == IntPtr.Zero)
        {
            return InvalidCall;
        }
        sbyte[] iq = ReadIQ(Source, Samples);
        demodulator.HasLast &= !Reset;
        for (int i = 0; i < Samples; i++)
        {
            double I = iq[2 * i], Q = iq[2 * i + 1];
            Destination[i] = demodulator.HasLast
                ? (float)(Math.Atan2(Q * demodulator.LastI - I * demodulator.LastQ, I * demodulator.LastI + Q * demodulator.LastQ) * SampleRate / (2 * Math.PI))
                : 0;
            demodulator.LastI = I;
            demodulator.LastQ = Q;
            demodulator.HasLast = true;
        }
        return 0;
    }

    // The envelope |IQ| less its mean over the packet, in sample units.
    public static int ADM_AMDemod(ref IntPtr AnalogMod, IntPtr Source, DataFormat_TypeDef DataFormat, int Samples, double SampleRate, float[] Destination)
    {
        if (Lookup<Demodulator>(AnalogMod) == null || Source == IntPtr.Zero)
        {
            return InvalidCall;
        }
        sbyte[] iq = ReadIQ(Source, Samples);
        double sum = 0;
        for (int i = 0; i < Samples; i++)
        {
            Destination[i] = (float)Math.Sqrt(iq[2 * i] * iq[2 * i] + iq[2 * i + 1] * iq[2 * i + 1]);
            sum += Destination[i];
        }
        for (int i = 0; i < Samples; i++)
        {
            Destination[i] -= (float)(sum / Samples);
        }
        return 0;
    }

    // A low-pass filter's taps and the inputs it still needs from the call before.
    class LowPassFilter
    {
        public float[] Taps = { 1 };
        public float[] History = new float[0];
    }

    public static int DSP_Open(ref IntPtr DSP)
    {
        DSP = NewHandle(new LowPassFilter());
        return 0;
    }

    public static int DSP_LPF_DeInit(ref Filter_TypeDef Filter)
    {
        Filter.n = 64;
        Filter.fc = 0.1f;
        Filter.As = 60;
        Filter.mu = 0;
        return 0;
    }

    // Designs an n-tap low-pass FIR: a sinc with cut-off fc (a fraction of the sample rate), centred
    // mu samples off the middle, under a Kaiser window for As dB of stop-band attenuation.
    public static int DSP_LPF_Configuration(ref IntPtr DSP, ref Filter_TypeDef Filter_I, ref Filter_TypeDef Filter_O)
    {
        LowPassFilter filter = Lookup<LowPassFilter>(DSP);
        Filter_TypeDef design = Filter_I;
        if (filter == null || design.n < 1 || design.fc <= 0 || design.fc >= 0.5f)
        {
            return InvalidCall;
        }
        double beta = design.As > 50 ? 0.1102 * (design.As - 8.7)
            : design.As > 21 ? 0.5842 * Math.Pow(design.As - 21, 0.4) + 0.07886 * (design.As - 21) : 0;
        double[] taps = new double[design.n];
        double sum = 0;
        for (int i = 0; i < design.n; i++)
        {
            double t = i - (design.n - 1) / 2.0 + design.mu;
            double x = 2 * design.fc * t;
            double r = design.n > 1 ? Math.Min(1, Math.Abs(2 * t / (design.n - 1))) : 0;
            taps[i] = (x == 0 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x)) * BesselI0(beta * Math.Sqrt(1 - r * r));
            sum += taps[i];
        }
        filter.Taps = Array.ConvertAll(taps, tap => (float)(tap / sum));
        filter.History = new float[design.n - 1];
        Filter_O = design;
        return 0;
    }

    static double BesselI0(double X)
    {
        double sum = 1, term = 1;
        for (int k = 1; term > 1e-12 * sum; k++)
        {
            term *= X * X / (4.0 * k * k);
            sum += term;
        }
        return sum;
    }

    // Filters Signal into Filtered, with the inputs of earlier calls carried over.
    public static int DSP_LPF_Execute_Real(ref IntPtr DSP, float[] Signal, float[] Filtered)
    {
        LowPassFilter filter = Lookup<LowPassFilter>(DSP);
        if (filter == null)
        {
            return InvalidCall;
        }
        int carried = filter.History.Length;
        float[] input = new float[carried + Signal.Length];
        filter.History.CopyTo(input, 0);
        Signal.CopyTo(input, carried);
        for (int i = 0; i < Signal.Length; i++)
        {
            float sum = 0;
            for (int k = 0; k < filter.Taps.Length; k++)
            {
                sum += filter.Taps[k] * input[carried + i - k];
            }
            Filtered[i] = sum;
        }
        Array.Copy(input, Signal.Length, filter.History, 0, carried);
        return 0;
    }

    // Unweighted moving average in place: each point but MidPoint becomes the mean of the points
    // from LeftLimit before it to RightLimit after it, as they were before smoothing.
    public static int DSP_TraceSmooth(float[] Trace, uint TraceSize, SmoothMethod_TypeDef Method, uint RightLimit, uint LeftLimit, uint MidPoint)
    {
        double[] sums = new double[TraceSize + 1];
        for (int i = 0; i < TraceSize; i++)
        {
            sums[i + 1] = sums[i] + Trace[i];
        }
        for (long i = 0; i < TraceSize; i++)
        {
            long first = Math.Max(0, i - LeftLimit);
            long last = Math.Min(TraceSize - 1, i + RightLimit);
            if (i != MidPoint)
            {
                Trace[i] = (float)((sums[last + 1] - sums[first]) / (last - first + 1));
            }
        }
        return 0;
    }

    // For each offset from the carrier, the trace's highest point, the point nearest to it: its
    // actual offset and its level relative to the carrier. Nonzero if an offset lies past the trace.
    public static int DSP_TraceAnalysis_PhaseNoise(double[] Freq_Hz, float[] PowerSpec_dBm, double[] OffsetFreqs, uint TraceSize, int OffsetCount, double[] FreqOffsets, float[] PhaseNoise)
    {
        int carrier = 0;
        for (int i = 1; i < TraceSize; i++)
        {
            if (PowerSpec_dBm[i] > PowerSpec_dBm[carrier])
            {
                carrier = i;
            }
        }
        double step = TraceSize > 1 ? Freq_Hz[1] - Freq_Hz[0] : 0;
        int status = 0;
        for (int k = 0; k < OffsetCount; k++)
        {
            double target = Freq_Hz[carrier] + OffsetFreqs[k];
            if (target < Freq_Hz[0] - step / 2 || target > Freq_Hz[TraceSize - 1] + step / 2)
            {
                status = InvalidCall;
                continue;
            }
            int nearest = Array.BinarySearch(Freq_Hz, 0, (int)TraceSize, target);
            if (nearest < 0)
            {
                nearest = ~nearest;
                if (nearest == TraceSize || (nearest > 0 && target - Freq_Hz[nearest - 1] < Freq_Hz[nearest] - target))
                {
                    nearest--;
                }
            }
            FreqOffsets[k] = Freq_Hz[nearest] - Freq_Hz[carrier];
            PhaseNoise[k] = PowerSpec_dBm[nearest] - PowerSpec_dBm[carrier];
        }
        return status;
    }
}
