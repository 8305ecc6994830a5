/*
 * Measures phase noise around a carrier near 1 GHz. SWP_AutoSet derives a sweep from a 1 GHz
 * centre, RBW is set to 200 Hz, and each full sweep is cut to start at its strongest point. The
 * cut trace is smoothed and passed to DSP_TraceAnalysis_PhaseNoise for six offsets from 100 Hz to
 * 10 MHz. The results are brought to a 1 Hz bandwidth by subtracting 10·log10 of the RBW the
 * device reported. The static helpers find the peak and copy the array tails, and the device
 * handle is shared across all calls.
 */
using System;
using static HtraApi;

namespace HTRA_CSharp_Examples
{
    class TraceAnalysis_PhaseNoise
    {
        //Find the index of the maximum value of the power array
        public static int findMaxPowerIndex(float[] powerSpec, int size)
        {
            int maxPowerIndex = 0;
            float maxPower = powerSpec[0];
            for (int i = 1; i < size; i++)
            {
                if (powerSpec[i] > maxPower)
                {
                    maxPower = powerSpec[i];
                    maxPowerIndex = i;
                }
            }
            return maxPowerIndex;
        }

        //Copy an array of type double
        public static void copyArrayF(double[] source, double[] destination, int startIndex, int size)
        {
            for (int i = 0; i < size; i++)
            {
                destination[i] = source[startIndex + i];
            }
        }

        //Copy an array of type float
        public static void copyArrayP(float[] source, float[] destination, int startIndex, int size)
        {
            for (int i = 0; i < size; i++)
            {
                destination[i] = source[startIndex + i];
            }
        }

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
            status = Device_Open(ref handle, devIdx, ref boot_prof, ref boot_info);

            if (status == 0)
            {
                Console.WriteLine("设备打开成功");
            }
            else
            {
                switch (status)
                {
                    case HtraApi.Defines.ERR_USBPOWERSUPPLY_FAILED:
                        Console.WriteLine("错误-检查设备供电、数据线连接，检查驱动程序是否正确安装");
                        break;
                    case HtraApi.Defines.ERR_RF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("错误-射频校准文件丢失");
                        break;
                    case HtraApi.Defines.ERR_IF_CALIBRATION_FILE_MISSING:
                        Console.WriteLine("错误-中频校准文件丢失");
                        break;
                    case HtraApi.Defines.ERR_CONFIGURATION_FILE_MISSING:
                        Console.WriteLine("错误-配置文件丢失");
                        break;
                    case HtraApi.Defines.ERR_SPECIFICATION_FILE_MISSING:
                        Console.WriteLine("错误-设备规格文件丢失");
                        break;
                    default:
                        Console.WriteLine("其他错误！ \n");
                        break;
                }
                return;
            }

            // Parameter initialization
            SWP_Profile_TypeDef sweep_prof_in = new SWP_Profile_TypeDef();
            // This status is overwritten by the configuration call below.
            status = SWP_ProfileDeInit(ref handle, ref sweep_prof_in);
            sweep_prof_in.CenterFreq_Hz = 1e9;
            // Frequencies are given as centre and span, so SWP_AutoSet works from CenterFreq_Hz.
            sweep_prof_in.FreqAssignment = SWP_FreqAssignment_TypeDef.SWP_FreqAssignment_CenterSpan;
            SWP_Profile_TypeDef sweep_prof_out = new SWP_Profile_TypeDef();
            SWP_Profile_TypeDef swp_prof = new SWP_Profile_TypeDef();
            SWP_TraceInfo_TypeDef swp_info = new SWP_TraceInfo_TypeDef();
            byte swp_force = 1;

            // Set the sweep Span and FullSweepTime
            SWP_AutoSet(ref handle, SWPApplication_TypeDef.SWPApplication_FreqSpec, ref sweep_prof_in, ref swp_prof, ref swp_info, swp_force);
            // Only swp_prof, the AutoSet result, is delivered; sweep_prof_in just seeds AutoSet,
            // and the requested RBW is set here.
            swp_prof.RBW_Hz = 200;
            status = SWP_Configuration(ref handle, ref swp_prof, ref sweep_prof_out, ref swp_info);

            DeviceState_TypeDef devcfg_info = new DeviceState_TypeDef();

            // Verify that the device configuration was delivered successfully
            if (status == 0)
            {
                Console.WriteLine("配置下发成功");
                // The state query's status replaces the configuration status, so the checks below
                // see the later of the two.
                status = Device_QueryDeviceState_Realtime(ref handle, ref devcfg_info);
            }
            // This branch is reached only when SWP_Configuration or the state query returned the
            // serial mismatch code; other failures end the example below.
            if (status == HtraApi.Defines.ERR_SERIAL_NUM_MISMATCH)
            {
                Console.WriteLine("错误-总线通信错误");
                int cc = 0;
                // Retries reconfigure with the same swp_prof and give up after 20 attempts.
                while (status == HtraApi.Defines.ERR_SERIAL_NUM_MISMATCH)
                {
                    cc = cc + 1;
                    status = SWP_Configuration(ref handle, ref swp_prof, ref sweep_prof_out, ref swp_info);
                    if (cc == 20)
                    {
                        Console.WriteLine("20次调用SWP_Configuration仍然总线通信错误, 请联系技术支持人员");
                        Device_Close(ref handle);
                        return;
                    }
                }
            }
            // Any code still nonzero here, including one from the state query, closes the device
            // and ends the example.
            if (status != 0)
            {
                Console.WriteLine("配置下发失败, Status = " + status);
                Device_Close(ref handle);
                return;
            }

            // Full sweep getting
            double[] spectrumFreq = new double[swp_info.FullsweepTracePoints];
            float[] spectrumLevel = new float[swp_info.FullsweepTracePoints];
            MeasAuxInfo_TypeDef measAuxInfo = new MeasAuxInfo_TypeDef();

            while (true)
            {
                // Get the sweep trace
                status = SWP_GetFullSweep(ref handle, spectrumFreq, spectrumLevel, ref measAuxInfo);
                if (status != 0)
                {
                    Console.WriteLine("获取扫描数据失败, Status = " + status);
                    // Retries at once with no delay or retry limit.
                    continue;
                }

                // Find the index of maximum power
                int maxPowerIndex = findMaxPowerIndex(spectrumLevel, swp_info.FullsweepTracePoints);

                // Remove the data before the peak value (easy to calculate phase noise)
                int newSize = swp_info.FullsweepTracePoints - maxPowerIndex;
                double[] newSpectrumFreq = new double[newSize];
                float[] newSpectrumLevel = new float[newSize];

                copyArrayF(spectrumFreq, newSpectrumFreq, maxPowerIndex, newSize);
                copyArrayP(spectrumLevel, newSpectrumLevel, maxPowerIndex, newSize);

                // Set the TraceSmooth formula
                SmoothMethod_TypeDef smMethod;
                smMethod = SmoothMethod_TypeDef.SmoothMethod_UnWeight;

                // Assuming that the phase noise measurement range is 0-10 kHz, the index range of all sweep points
                // participating in the average is obtained according to the sweep points
                float freqRange = 10000;
                uint right_Limit = 0;
                double tmp = 0;
                // right_Limit ends as the highest index whose frequency is within 10 kHz of the
                // peak; it stays 0 if none is. Example: with 2 kHz point spacing, indices 1 to 5
                // qualify, so it ends at 5.
                for (uint i = 1; i < newSize; i++)
                {
                    tmp = (newSpectrumFreq[i] - newSpectrumFreq[0]);
                    if (tmp <= freqRange)
                    {
                        right_Limit = i;
                    }
                }

                uint left_Limit = 0;
                uint mid_Point = 0;

                // newSpectrumLevel is passed with the computed right limit and zero left limit and
                // midpoint.
                HtraApi.DSP_TraceSmooth(newSpectrumLevel, (uint)(newSize), smMethod, right_Limit, left_Limit, mid_Point);

                // Get Phase Noise
                double[] pN_Freqs = new double[] { 100, 1000, 10000, 100000, 1000000, 10000000 };
                // Six output slots, matching the six offsets and the count of 6 passed below.
                double[] pN_FreqOffsets = new double[6];
                float[] pN_PwrRelSigs = new float[6];

                status = HtraApi.DSP_TraceAnalysis_PhaseNoise(newSpectrumFreq, newSpectrumLevel, pN_Freqs, (uint)(newSize), 6, pN_FreqOffsets, pN_PwrRelSigs);

                // Calculate phase noise：PN = PN_rbw - 10*log10(RBW);
                for (int k = 0; k < 6; k++)
                {
                    // Uses the RBW reported back in sweep_prof_out. Example: 200 Hz gives
                    // 10·log10(200) ≈ 23.01 dB, so −70 dBc becomes about −93.01 dBc/Hz.
                    pN_PwrRelSigs[k] -= (float)(10 * Math.Log10(sweep_prof_out.RBW_Hz));
                }
                
                // Printing results
                Console.WriteLine("相位噪声 (dBc/Hz):");
                for (int k = 0; k < 6; k++)
                {
                    // Prints each offset's result to three decimal places.
                    Console.WriteLine(String.Format("[{0}] = {1:F3} dBc/Hz", k, pN_PwrRelSigs[k]));
                }
            }
        }
    }
}
