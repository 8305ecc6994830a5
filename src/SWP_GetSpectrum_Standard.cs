/*
 * Opens a USB-connected device, configures a swept spectrum from 500 MHz to 9 GHz at 300 kHz RBW,
 * then reads partial sweeps one hop at a time and stitches them into full-trace frequency and
 * power arrays. The calls must run in order: Device_Open provides the handle, SWP_ProfileDeInit
 * fills the input profile before four of its fields are overwritten, and SWP_Configuration fills
 * TraceInfo, whose point and hop counts size every buffer. The outer loop has no exit condition,
 * so sweeping repeats until the process is stopped.
 */
using System;
using static HtraApi;
namespace HTRA_CSharp_Examples
{
    class SWP_GetSpectrum_Standard
    {
        public void Example()
        {
            // Every API call returns a status code, and zero means success throughout this method.
            int Status = 0;
            // Device_Open fills this handle, and every later call receives it by ref.
            IntPtr DeviceHandle = IntPtr.Zero;
            int UsbDeviceIndex = 0;
            BootProfile_TypeDef DeviceBootCommand = new BootProfile_TypeDef();
            BootInfo_TypeDef DeviceBootStatus = new BootInfo_TypeDef();
            DeviceBootCommand.DevicePowerSupply = DevicePowerSupply_TypeDef.DevicePowerSupply_USB;
            DeviceBootCommand.PhysicalInterface = PhysicalInterface_TypeDef.PhysicalInterface_USB;
            Status = Device_Open(ref DeviceHandle, UsbDeviceIndex, ref DeviceBootCommand, ref DeviceBootStatus);
            if (Status == 0)
            {
                Console.WriteLine("Device is opened successfully");
            }
            else
            {
                // Each branch returns, so no configuration or sweep is attempted after a failed
                // open.
                switch (Status)
                {
                    case HtraApi.Defines.ERR_USBPOWERSUPPLY_FAILED:
                        Console.WriteLine("Error - Check the device power supply, data cable connection and driver installation");
                        return;
                    case HtraApi.Defines.ERR_RF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("Error - RF calibration file is missing");
                        return;
                    case HtraApi.Defines.ERR_IF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("Error - IF calibration file is missing");
                        return;
                    case HtraApi.Defines.ERR_CONFIGURATION_FILE_MISSING:
                        Console.WriteLine("Error - Configuration file missing");
                        return;
                    case HtraApi.Defines.ERR_SPECIFICATION_FILE_MISSING:
                        Console.WriteLine("Error - Device specification file is missing");
                        return;
                    default:
                        Console.WriteLine("Return other errors！ Status = " + Status);
                        return;
                }
            }
            SWP_Profile_TypeDef InputProfile = new SWP_Profile_TypeDef();
            SWP_Profile_TypeDef ConfiguredProfile = new SWP_Profile_TypeDef();
            SWP_TraceInfo_TypeDef TraceInfo = new SWP_TraceInfo_TypeDef();
            // Runs before the four assignments below, so every profile field not set here keeps
            // the value this call leaves.
            SWP_ProfileDeInit(ref DeviceHandle, ref InputProfile);
            InputProfile.StartFreq_Hz = 500e6;
            InputProfile.StopFreq_Hz = 9e9;
            InputProfile.RBW_Hz = 300e3;
            InputProfile.RBWMode = RBWMode_TypeDef.STD;
            // TraceInfo is an output here, and its point counts and hop count drive the array
            // sizes and the loop bounds below.
            Status = SWP_Configuration(ref DeviceHandle, ref InputProfile, ref ConfiguredProfile, ref TraceInfo);
            if (Status == 0)
            {
                Console.WriteLine("configuration delievery succeeded");
            }
            else
            {
                Console.WriteLine("SWP_Configuration call is incorrect,Status = " + Status);
                // The device is already open at this point, so it is closed before returning.
                Device_Close(ref DeviceHandle);
                return;
            }
            // The full arrays hold the whole trace and the partial arrays hold one hop. They are
            // sized once from this TraceInfo and are not resized when the loop reconfigures.
            double[] FullSweepFrequency = new double[TraceInfo.FullsweepTracePoints];
            float[] FullSweepPower = new float[TraceInfo.FullsweepTracePoints];
            double[] PartialSweepFrequency = new double[TraceInfo.PartialsweepTracePoints];
            float[] PartialSweepPower = new float[TraceInfo.PartialsweepTracePoints];
            int HopIndex = 0;
            int SweepPercentage = 0;
            MeasAuxInfo_TypeDef AuxInfo = new MeasAuxInfo_TypeDef();
            while (true)
            {
                // One pass of TotalHops calls gathers one full sweep.
                for (int k = 0; k < TraceInfo.TotalHops; k++)
                {
                    Status = SWP_GetPartialSweep(ref DeviceHandle, PartialSweepFrequency, PartialSweepPower, ref HopIndex, ref SweepPercentage, ref AuxInfo);
                    if (Status == 0)
                    {
                        // Placement comes from the HopIndex the call reports, not from k. For
                        // example, with 1000 points per hop and 2500 in total, HopIndex 2 writes
                        // from index 2000.
                        int ArrayDstIndex = HopIndex * TraceInfo.PartialsweepTracePoints;
                        int ArrayLength = TraceInfo.PartialsweepTracePoints;
                        // This handles the last hop running past the full trace. In the example
                        // above, 3 × 1000 = 3000 exceeds 2500, so only 2500 − 2000 = 500 points
                        // are copied.
                        if ((HopIndex + 1) * TraceInfo.PartialsweepTracePoints > TraceInfo.FullsweepTracePoints)
                        {
                            ArrayLength = TraceInfo.FullsweepTracePoints - HopIndex * TraceInfo.PartialsweepTracePoints;
                        }
                        Array.Copy(PartialSweepFrequency, 0, FullSweepFrequency, ArrayDstIndex, ArrayLength);
                        Array.Copy(PartialSweepPower, 0, FullSweepPower, ArrayDstIndex, ArrayLength);
                    }
                    else
                    {
                        switch (Status)
                        {
                            case HtraApi.Defines.ERR_SERIAL_NUM_MISMATCH:
                                Console.WriteLine("Error - Bus communication error");
                                // Bus and packet errors trigger a reconfiguration, while the
                                // warnings below only print a message.
                                Status = SWP_Configuration(ref DeviceHandle, ref InputProfile, ref ConfiguredProfile, ref TraceInfo);
                                break;
                            case HtraApi.Defines.ERR_BAD_MEASUREMENT_PACKET:
                                Console.WriteLine("Error - The data content is incorrect");
                                 Status = SWP_Configuration(ref DeviceHandle, ref InputProfile, ref ConfiguredProfile, ref TraceInfo);
                                break;
                            case HtraApi.Defines.ERR_DATA_TRANSFER_TIMEOUT:
                                Console.WriteLine("Warning - Get data timed out, check if the trigger source is triggered normally");
                                break;
                            case HtraApi.Defines.ERR_IQ_SATURATION:
                                Console.WriteLine("WARNING - IF saturation is recommended to be reconfigured, reference level <= signal power");
                                break;
                            case HtraApi.Defines.WAR_TEMPERATURE_TRANSIENT:
                                Console.WriteLine("Warning - The current device temperature has changed significantly relative to the configured temperature, and it is recommended to reconfigure");
                                break;
                            case HtraApi.Defines.WAR_DEVICE_STATE:
                                Console.WriteLine("Warning - There may be an anomaly in the hardware status of the device and reconfiguration is recommended");
                                break;
                            default :
                                Console.WriteLine("If the status of the get function is incorrect, check the process of getting data");
                                break;
                        }
                        // After a reconfiguration this prints the new configuration's status, not
                        // the failed read's status.
                        Console.WriteLine("Status = " + Status);
                        // This leaves the hop loop only, dropping the rest of the current sweep,
                        // and the outer loop then starts a new sweep. Hops that were not read keep
                        // their values from earlier passes.
                        break;
                    }
                }
                // Only the first frequency and power point is printed as a sample of each
                // assembled trace.
                Console.WriteLine("Get the full spectrum data  " + FullSweepFrequency[0] + "  " + FullSweepPower[0]);
            }
        }
    }
}
