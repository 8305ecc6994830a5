/*
 * Drives one instrument through a fixed sequence: open it over USB, deliver a sweep profile,
 * deliver a signal-generator profile, then poll sweep traces. The handle filled by Device_Open is
 * passed by reference to every later call. Each profile is reset by its ProfileDeInit call before
 * a few fields are overwritten, so the other fields keep the library's defaults. The trace buffers
 * are sized from the trace info that SWP_Configuration returns, so they must be allocated after
 * that call.
 */
using System;
using static HtraApi;

namespace HTRA_CSharp_Examples
{
    /// <summary>
    /// Opens device 0, sets up a 1-2 GHz sweep and a CW tone on RF1, then reads full sweeps
    /// forever; the method never returns once the sweep is configured.
    /// </summary>
    class ASG_CWOutput
    {
        public void Example()
        {
            int status = 0;
            int devIdx = 0;
            // Configure initialization parameters
            BootProfile_TypeDef boot_prof = new BootProfile_TypeDef();
            boot_prof.DevicePowerSupply = DevicePowerSupply_TypeDef.DevicePowerSupply_USB;
            boot_prof.PhysicalInterface = PhysicalInterface_TypeDef.PhysicalInterface_USB;
            BootInfo_TypeDef boot_info = new BootInfo_TypeDef();
            IntPtr handle = IntPtr.Zero;                
            // Device_Open fills handle and boot_info; any nonzero status ends the method before
            // another device call is made, with known codes mapped to messages.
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
                // Returns without Device_Close, because the open did not succeed.
                return;
            }

            // Parameter initialization            
            SWP_Profile_TypeDef sweep_prof_in = new SWP_Profile_TypeDef();
            SWP_Profile_TypeDef sweep_prof_out = new SWP_Profile_TypeDef(); 
            SWP_TraceInfo_TypeDef swp_info = new SWP_TraceInfo_TypeDef();
            // Resets sweep_prof_in to defaults first; only the start and stop frequencies are
            // overridden after it.
            SWP_ProfileDeInit(ref handle, ref sweep_prof_in);
            sweep_prof_in.StartFreq_Hz = 1e9;
            sweep_prof_in.StopFreq_Hz = 2e9;

            // Sweep configuration delivery
            status = SWP_Configuration(ref handle, ref sweep_prof_in, ref sweep_prof_out, ref swp_info);
            // On success, sweep_prof_out and swp_info hold what the device accepted; on failure
            // the device is closed before returning.
            if (status != 0)
            {
                Console.WriteLine("SWP_Configuration call is incorrect,Status = " + status);
                Device_Close(ref handle);
                return;
            }
            
            // Set the ASG CW signal
            ASG_Profile_TypeDef asg_prof_in = new ASG_Profile_TypeDef(); 
            ASG_Profile_TypeDef asg_prof_out = new ASG_Profile_TypeDef(); 
            ASG_Info_TypeDef asg_info = new ASG_Info_TypeDef(); 

            ASG_ProfileDeInit(ref handle, ref asg_prof_in);
            // 1.51 GHz falls inside the 1–2 GHz span set above, so the generated tone lies within
            // the swept range.
            asg_prof_in.CenterFreq_Hz = 1.51e9;
            asg_prof_in.Level_dBm = -20;
            asg_prof_in.Mode = ASG_Mode_TypeDef.ASG_Mode_CW;
            asg_prof_in.Port = ASG_Port_TypeDef.ASG_Port_RF1;
            ASG_Configuration(ref handle, ref asg_prof_in, ref asg_prof_out, ref asg_info);

            // Full sweep getting
            double[] spectrumFreq = new double[swp_info.FullsweepTracePoints];
            // Both arrays have FullsweepTracePoints entries, so index k of spectrumFreq is the
            // frequency of level k.
            float[] spectrumLevel = new float[swp_info.FullsweepTracePoints];
            MeasAuxInfo_TypeDef measAuxInfo = new MeasAuxInfo_TypeDef();

            // Each pass overwrites both arrays in place with the newest sweep.
            while (true)
            {
                status = SWP_GetFullSweep(ref handle, spectrumFreq, spectrumLevel, ref measAuxInfo);
            }
        }
    }
}
