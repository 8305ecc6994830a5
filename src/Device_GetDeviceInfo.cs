/*
 * Prints identification data: the API version from Get_APIVersion and, after opening device 0, the
 * bus speed, model, UID, MCU and FPGA firmware versions carried in boot_info, followed by the
 * temperature from a real-time state query. Every packed version number is split the same way:
 * major in bits 16 and up, minor in bits 8–15 and revision in bits 0–7. The model code is looked
 * up in a local table.
 */
using System;
using static HtraApi;
using System.Collections.Generic;

namespace HTRA_CSharp_Examples
{
    class Device_GetDeviceInfo
    {
        public void Example()
        {
            // Maps model codes to display names; a code not listed prints as Unknown.
            Dictionary<UInt16, string> dic = new Dictionary<UInt16, string>
            {
                {12,"E90 R2"},
                {13,"E90 R3"},               
                {22,"E200 R2"},
                {23,"E200 R3"},                
                {53,"N60 R4"},
                {54,"M60 R4"},
                {55,"N45 R4"},
                {56,"M80 R5"},
                {57,"M60 R5"},
                {58,"N60 R5"},
                {59,"N45 R5"},
                {94,"N400 R2V2"},
            };
            int ver = Get_APIVersion();
            int majorVer, minorVer, revisionVer;

            //Get API Version
            majorVer = (ver >> 16) & 0xFFFF;
            minorVer = (ver >> 8) & 0xFF;
            revisionVer = ver & 0xFF;
            Console.WriteLine(string.Format("htra_api version: {0}.{1}.{2}", majorVer, minorVer, revisionVer));

            // Open device
            int devIdx = 0;
            // 配置初始化参数
            BootProfile_TypeDef boot_prof = new BootProfile_TypeDef();
            boot_prof.DevicePowerSupply = DevicePowerSupply_TypeDef.DevicePowerSupply_USB;
            boot_prof.PhysicalInterface = PhysicalInterface_TypeDef.PhysicalInterface_USB;
            BootInfo_TypeDef boot_info = new BootInfo_TypeDef();
            IntPtr dev = IntPtr.Zero;            
            int retVal = Device_Open(ref dev, devIdx, ref boot_prof, ref boot_info);
            // The open status is only printed; the reads and queries below run whatever it is.
            Console.WriteLine(string.Format("Device_Open: {0}", retVal));

            // Get bus speed
            Console.WriteLine(string.Format("BusSpeed: {0}", boot_info.BusSpeed));

            // Get identify EEPEOM information
            Console.WriteLine(string.Format("Model: {0},{1}", boot_info.DeviceInfo.Model, dic.GetValueOrDefault(boot_info.DeviceInfo.Model, "Unknown")));
            // Formats the UID as uppercase hexadecimal with no prefix.
            Console.WriteLine("DeviceInfo.DeviceUID: " + string.Format("{0:X}", boot_info.DeviceInfo.DeviceUID));

            // Get device firmware verion
            // MCU 
            majorVer = (int)(boot_info.DeviceInfo.MFWVersion >> 16) & 0xFFFF;
            minorVer = (int)(boot_info.DeviceInfo.MFWVersion >> 8) & 0xFF;
            revisionVer = (int)boot_info.DeviceInfo.MFWVersion & 0xFF;
            Console.WriteLine(string.Format("MCU Firmware: {0}.{1}.{2}", majorVer, minorVer, revisionVer));
            // FPGA
            majorVer = (int)(boot_info.DeviceInfo.FFWVersion >> 16) & 0xFFFF;
            minorVer = (int)(boot_info.DeviceInfo.FFWVersion >> 8) & 0xFF;
            revisionVer = (int)boot_info.DeviceInfo.FFWVersion & 0xFF;
            Console.WriteLine(string.Format("FPGA Firmware: {0}.{1}.{2}", majorVer, minorVer, revisionVer));

            // Query real-time device identification
            DeviceInfo_TypeDef deviceInfo = new DeviceInfo_TypeDef();
            retVal = Device_QueryDeviceInfo_Realtime(ref dev, ref deviceInfo);

            // Get REAL-TIME device state information
            DeviceState_TypeDef deviceState = new DeviceState_TypeDef();
            retVal = Device_QueryDeviceState_Realtime(ref dev, ref deviceState);
            // The raw value is scaled by 0.01 for display; for example, 4523 prints as 45.23.
            Console.WriteLine(string.Format("Device Temperature: {0}℃", deviceState.Temperature * 0.01));

            // Close the device
            Device_Close(ref dev);
        }
    }
}
