/*
 * Opens device 0 over USB, configures a detector stream at 1 GHz with a software trigger in
 * single-shot mode, and then repeatedly pulls power packets, converts each sample to a logarithmic
 * value and prints it. The handle is shared by every call. DET_Configuration returns the stream
 * info that sizes the packet buffer, and DET_BusTriggerStart is issued once before the read loop.
 * The loop ends only when a read returns a nonzero status; the trigger is then stopped and the
 * device closed.
 */
using System;
using static HtraApi;

namespace HTRA_CSharp_Examples
{
    class DET_GetPowerTrace_Standard
    {
        public void Example()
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
            // Same open-and-report sequence as the other examples; any nonzero status ends the
            // method.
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
            DET_Profile_TypeDef det_prof_in = new DET_Profile_TypeDef(); 
            DET_Profile_TypeDef det_prof_out = new DET_Profile_TypeDef();
            DET_StreamInfo_TypeDef det_stream_info = new DET_StreamInfo_TypeDef();

            // Profile、ProfileInit and Configration delivery
            
            // Configure the profile
            DET_ProfileDeInit(ref handle, ref det_prof_in);  
            // Fields not assigned here keep the values set by DET_ProfileDeInit.
            det_prof_in.CenterFreq_Hz = 1e9;
            det_prof_in.RefLevel_dBm = 0.0;
            det_prof_in.DecimateFactor = 2; 
            det_prof_in.TriggerSource = DET_TriggerSource_TypeDef.DET_TriggerSource_SOFT;
            // A software trigger source paired with the single DET_BusTriggerStart call issued
            // before the read loop.
            det_prof_in.TriggerMode = TriggerMode_TypeDef.TriggerMode_SingleShot;
            

            //Configration delivery
            status = DET_Configuration(ref handle, ref det_prof_in, ref det_prof_out, ref det_stream_info);
            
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
            

            // Sized from the stream info returned by DET_Configuration.
            float[] pointPower = new float[det_stream_info.PacketSamples];
            
            // Overwritten by every DET_GetPowerStream call and used as a multiplier on each raw
            // sample in the conversion below.
            float gain = 0.0f;
            

            DET_TriggerInfo_TypeDef triggerInfo = new DET_TriggerInfo_TypeDef();
            

            MeasAuxInfo_TypeDef measAuxInfo = new MeasAuxInfo_TypeDef();
           

            // Start trigger
            status = DET_BusTriggerStart(ref handle);
            
            while (true)
            {
                
                // Refills pointPower, gain, triggerInfo and measAuxInfo for one packet.
                status = DET_GetPowerStream(ref handle, pointPower, ref gain, ref triggerInfo, ref measAuxInfo);
                
                if (status == 0)
                {
                    // Get PowerTrace
                    for (int i = 0; i < det_stream_info.PacketSamples; i++)
                    {
                        // Converts each sample in place as 10·log10(20·(x·gain)²), so the raw
                        // value is lost. Example: x·gain = 0.1 gives 20·0.01 = 0.2, and
                        // 10·log10(0.2) ≈ −6.99. A zero product makes Math.Log10 return negative
                        // infinity, which prints as such.
                        pointPower[i] = (float)(10 * Math.Log10(20 * Math.Pow((pointPower[i] * gain), 2.0)));
                    }

                }
                else
                {
                    

                    switch (status)
                    {
                        case HtraApi.Defines.ERR_IQ_SATURATION:
                            Console.WriteLine("WARNING - IF saturation is recommended to be reconfigured, reference level <= signal power");
                            break;
                        case HtraApi.Defines.ERR_DATA_TRANSFER_TIMEOUT:
                            Console.WriteLine("Warning - Get data timed out, check if the trigger source is triggered normally");
                            break;
                        default:
                            Console.WriteLine("If the status of the get function is incorrect, check the process of getting data");
                            break;
                    }
                    Console.WriteLine("Status = " + status);
                    // This break is outside the switch, so it leaves the while loop; the trigger
                    // stop and Device_Close below run only after a failed read.
                    break;
                }
                // Prints every converted sample of the packet, one per line.
                for (int n = 0; n < det_stream_info.PacketSamples; n++)
                {
                    Console.WriteLine(pointPower[n].ToString());
                }
            }
            
            // Stop Trigger           
            status = DET_BusTriggerStop(ref handle);
            // Close the device
            Device_Close(ref handle);
        }
    }
}
