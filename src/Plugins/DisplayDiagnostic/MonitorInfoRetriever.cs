/*
 * Gathers diagnostic data for each attached monitor. GetAllMonitors reads a monitor count from the
 * monitor service's Enum registry key and builds one MonitorInfoEx per index. Each is built from
 * the EDID bytes stored in the registry, WMI controller and monitor-ID data, driver registry
 * values and the current display mode, then CollectData wraps each one in the common format.
 * GetAllMonitors loads _validItemIds first, because Validate reads that list while each monitor is
 * being built. A monitor whose data cannot be built is logged and skipped, and any exception in
 * CollectData yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins.Helper;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using PInvoke;
using Enum = System.Enum;
using Registry = Microsoft.Win32.Registry;
using RegistryHelper = Torritix.Client.Framework.Common.RegistryHelper;
using ScreenResolution = Torritix.TechHub.Plugins.ScreenResolution;
using User32 = PInvoke.User32;

namespace Torritix.TechHub.Plugins
{
    public class MonitorInfoRetriever : IMonitorInfoRetriever
    {
        public MonitorInfoRetriever(IDtpLog log)
        {
            _log = log;
            _displayHelper = new DisplayDiagWrapperHelper();
        }

        /// <summary>
        /// The token is checked once, before enumeration begins. A cancellation thrown there is
        /// caught by the handler below like any other exception, so callers get an empty list
        /// instead of an OperationCanceledException.
        /// </summary>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var monitorList = GetAllMonitors();
                if (monitorList == null || monitorList.Count == 0)
                {
                    return [];
                }

                var resultList = new List<CommodityDataCommonFormat>(monitorList.Count);
                foreach (var monitor in monitorList)
                {
                    // Each entry carries the monitor's InstanceId and IsTestable flag alongside
                    // its data, with metadata taken from a new DisplayDiagnosticResult.
                    var commonFormat = CommodityDataCommonFormat.GetCommonType<DisplayDeviceInfo>(new DisplayDiagnosticResult().Metadata, monitor.Info, monitor.InstanceId, monitor.IsTestable);
                    resultList.Add(commonFormat);
                }

                return resultList;
            }
            catch (Exception e)
            {
                _log.Error(DisplayDiagnostic.CollectErrorMessage)
                    .Debug(e, nameof(CollectData));

                return [];
            }
        }

        /// <summary>
        /// Maps the index to a device instance path through the value named by that index under the
        /// monitor Enum key, then reads the raw EDID bytes from that instance's Device Parameters
        /// subkey. Returns null when either the key or the value is missing.
        /// </summary>
        private byte[] GetEDIDByIndex(int index)
        {
            using var registryKey = RegistryHelper.OpenRegistryKeyFromFullName(MonitorEnumRegistryPath);
            var deviceInstance = RegistryHelper.GetRegKeyString(registryKey, $"{index}");
            // The hive prefix is added because OpenRegistryKeyFromFullName takes full names; an
            // instance "DISPLAY\ABC1234\1" gives
            // "HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\ABC1234\1\Device Parameters".
            var deviceParametersKeyName = $@"HKLM\{ControlSetEnumRegistryPath}\{deviceInstance}" +
                                          @"\Device Parameters";
            using var deviceParametersReg = RegistryHelper.OpenRegistryKeyFromFullName(deviceParametersKeyName);
            if (deviceParametersReg == null)
            {
                _log.Error(DisplayDiagnostic.CollectErrorMessage)
                    .Debug("GetEDIDByIndex: Registry " + deviceParametersKeyName + " cannot be opened.");
                return null;
            }

            var edidValue = deviceParametersReg.GetValue("EDID");
            if (edidValue == null)
            {
                _log.Error(DisplayDiagnostic.CollectErrorMessage)
                    .Debug("GetEDIDByIndex: Registry value EDID does not exist under " +
                           deviceParametersKeyName + ".");
                return null;
            }

            // A value that is not binary becomes null here, which the caller treats the same as a
            // missing EDID.
            return edidValue as byte[];
        }

        /// <summary>
        /// Uses the same index-to-instance lookup, takes the first HardwareID entry and drops
        /// everything up to and including the first backslash, so "MONITOR\ABC1234" becomes
        /// "ABC1234". Returns an empty string when there is no ID.
        /// </summary>
        private static string GetHardwareIdByIndex(int index)
        {
            string deviceInstanceKeyName;
            using (var registryKey = RegistryHelper.OpenRegistryKeyFromFullName(MonitorEnumRegistryPath))
            {
                var deviceInstance = RegistryHelper.GetRegKeyString(registryKey, $"{index}");
                deviceInstanceKeyName = $@"HKLM\{ControlSetEnumRegistryPath}\{deviceInstance}";
            }

            using var deviceInstanceReg = RegistryHelper.OpenRegistryKeyFromFullName(deviceInstanceKeyName);
            // A value that is not a multi-string becomes null and leads to the empty result below.
            var hardwareIds = deviceInstanceReg.GetValue("HardwareID") as string[];
            var hardwareId = hardwareIds?.FirstOrDefault();
            if (string.IsNullOrEmpty(hardwareId))
            {
                return string.Empty;
            }

            var idx = hardwareId.IndexOf('\\');
            if (idx != -1)
            {
                hardwareId = hardwareId[(idx + 1)..];
            }

            return hardwareId;
        }

        /// <summary>
        /// Reads the instance's Driver value, which names a subkey under the display class key, and
        /// takes the driver version, date and provider from that subkey. The Service value feeds a
        /// WMI query for the driver path. It stores the instance path as DeviceKey, which the
        /// caller later needs for FillMonitorId, the instance ID and the internal-monitor check.
        /// </summary>
        private void FillDriverData(int index, DisplayDeviceInfo monitorInfo)
        {
            // DriverDate is parsed with this month-day-year short date pattern instead of the
            // machine's culture.
            var displayDriverAfterDateTimeFormat = @"MM-dd-yyyy";
            var dateTimeInfo = new System.Globalization.DateTimeFormatInfo
            {
                ShortDatePattern = displayDriverAfterDateTimeFormat
            };

            // HKLM\System\CurrentControlSet\Enum\Display\Torritix2419\6&11d9729a&0&UID16789760
            using var registryKey = RegistryHelper.OpenRegistryKeyFromFullName(MonitorEnumRegistryPath);
            var deviceInstance = RegistryHelper.GetRegKeyString(registryKey, $"{index}");
            var deviceInstanceKeyName = $@"{ControlSetEnumRegistryPath}\{deviceInstance}";

            var driver = RegistryHelper.GetRegKeyString(deviceInstanceKeyName, "Driver");

            var driverPath = WmiQueryHelper.QuerySystemDriverProperty(RegistryHelper.GetRegKeyString(deviceInstanceKeyName, "Service"));

            // HKLM\System\CurrentControlSet\Control\Class\{4d36e96e-e325-11ce-bfc1-08002be10318}\0000
            var driverKeyName = $@"{ControlClassEnumRegistryPath}\{driver}";
            var driverVersion = RegistryHelper.GetRegKeyString(driverKeyName, "DriverVersion");
            var driverDate = RegistryHelper.GetRegKeyString(driverKeyName, "DriverDate");
            var driverProvider = RegistryHelper.GetRegKeyString(driverKeyName, "ProviderName");

            monitorInfo.DriverVersion = driverVersion;
            monitorInfo.DriverPath = driverPath;
            monitorInfo.DriverProvider = driverProvider;
            monitorInfo.DeviceKey = deviceInstance;

            // Timestamp.FromDateTime rejects any DateTime whose Kind is not Utc, so the parsed
            // value is relabelled as UTC without conversion; when parsing fails, DriverDate stays
            // unset.
            if (DateTime.TryParse(driverDate, dateTimeInfo, System.Globalization.DateTimeStyles.None, out var parsedDriverDate))
            {
                monitorInfo.DriverDate = Timestamp.FromDateTime(DateTime.SpecifyKind(parsedDriverDate, DateTimeKind.Utc));
            }

            // The driver subkey name is matched against the DeviceKey reported by
            // EnumDisplayDevices to find this monitor's current mode.
            var screenResolution = GetScreenResolution(driver);
            if (screenResolution != null)
            {
                monitorInfo.HorizontalResolution = screenResolution.HorizontalResolution;
                monitorInfo.VerticalResolution = screenResolution.VerticalResolution;
                monitorInfo.BitsPerPixel = screenResolution.BitsPerPel;
                monitorInfo.DisplayFrequencyInHz = screenResolution.DisplayFrequency;
            }
            else
            {
                _log.Error(DisplayDiagnostic.CollectErrorMessage)
                    .Debug($"No screen resolution data found for the monitor with index {index}");
            }

            // Registry.LocalMachine formats as its hive name, which makes a full name such as
            // HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\<instance> for the full-name
            // helper.
            using var deviceInstanceKey = RegistryHelper.OpenRegistryKeyFromFullName($"{Registry.LocalMachine}\\{deviceInstanceKeyName}");
            var hardwareIds = (string[])deviceInstanceKey.GetValue("HardwareID");
            // The first hardware ID is stored with its prefix here, whereas Name uses the stripped
            // form from GetHardwareIdByIndex.
            monitorInfo.HardwareId = hardwareIds.FirstOrDefault();
        }

        /// <summary>
        /// Builds the telemetry record for one index from the parsed EDID, then fills in driver,
        /// mode and WMI monitor-ID data. Returns null when the EDID is missing or any step throws,
        /// and GetAllMonitors then skips the monitor.
        /// </summary>
        private MonitorInfoEx CreateMonitorInfoExByIndex(int index)
        {
            try
            {
                var edid = GetEDIDByIndex(index);
                if (edid == null)
                {
                    _log.Trace($"{nameof(CreateMonitorInfoExByIndex)}: Fail to retrieve EDID with index {index}");

                    return null;
                }

                var refreshRate = "";
                var edidParser = new EdidParser(edid);

                // The refresh rate comes from the first controller configuration instance rather
                // than from this monitor, so all monitors share it; it stays empty when there is
                // no instance.
                using var wmiCtrlConfig = new SmarterWmiHelper(@"root\CIMV2", "Win32_DisplayControllerConfiguration").Get();
                var controllerConfig = wmiCtrlConfig?.ToList()?.FirstOrDefault();
                if (controllerConfig is not null)
                {
                    refreshRate = controllerConfig.GetValueOrDefault("RefreshRate", (string)null);
                }

                var hardwareId = GetHardwareIdByIndex(index);
                var portIdentificationData = _displayHelper.GetPortInformationForTelemetry(hardwareId);

                // Name falls back to "Monitor0", "Monitor1" and so on when there is no hardware
                // ID. PreferredTimingMode joins pixels and rate, so "1920x1080" with rate "60"
                // gives "1920x1080@60Hz", and with no rate it gives "1920x1080@Hz".
                var telemetryInfo = new DisplayDeviceInfo
                {
                    Name = string.IsNullOrEmpty(hardwareId) ? $"Monitor{index}" : hardwareId,
                    Description = @"Monitor",
                    IsTorritixMonitor = edidParser.TorritixMonitor,
                    ModelName = edidParser.ModelName,
                    SerialNumber = edidParser.Serial,
                    HasServiceTag = edidParser.HasServiceTag,
                    VendorSpecificData = edidParser.VendorData,
                    WidthInMillimeters = edidParser.WidthInMillimeters,
                    HeightInMillimeters = edidParser.HeightInMillimeters,
                    DiagonalInInches = edidParser.DiagonalInInches,
                    TextDpi = ReadIntegerValueFromRegistry(FontDpiRegistryPath, LogPixelsRegistryKey),
                    ManufacturedYear = edidParser.ManufactureYear,
                    ManufacturedWeek = edidParser.ManufactureWeek,
                    ManufacturedWeekYear = edidParser.ManufacturedWeekYear,
                    PreferredTimingMode = edidParser.PreferredHorizontalVerticalPixels + "@" + refreshRate + "Hz"
                };


                // Enum.Parse accepts numeric strings, so analog (false) gives enum value 1 and
                // digital (true) gives 2; the same +1 offset maps the raw codes for frequency
                // type, DVI support, bit depth and encoding below.
                var signalTypeCode = Convert.ToInt32(edidParser.IsDigital) + 1;

                telemetryInfo.SignalType = Enum.Parse<SignalType>(signalTypeCode.ToString());

                var displayFrequencyTypeCode = Convert.ToInt32(edidParser.IsDisplayContinousFrequency) + 1;
                telemetryInfo.DisplayFrequencyType = Enum.Parse<DisplayFrequencyType>(displayFrequencyTypeCode.ToString());

                telemetryInfo.IsPreferredTimingModeIncludesNativeInformation =
                    edidParser.IsPreferredTimingModeIncludesNativeInformation;

                telemetryInfo.IsStandardSRgbColorSpace = edidParser.IsStandardSRgbColorSpace;
                telemetryInfo.IsActiveOffSupported = edidParser.IsActiveOffSupported;
                telemetryInfo.IsSuspendModeSupported = edidParser.IsSuspendModeSupported;
                telemetryInfo.IsStandbyModeSupported = edidParser.IsStandbyModeSupported;
                telemetryInfo.EdidVersion = edidParser.EdidVersion.ToString();
                telemetryInfo.GammaValue = edidParser.GammaValue;
                telemetryInfo.VideoPort = string.IsNullOrEmpty(portIdentificationData) ? string.Empty : portIdentificationData;

                telemetryInfo.Capability.Add("Monitor");
                // These two fields stay unset when the EDID gives no code; code 0 maps to enum
                // value 1.
                if (edidParser.DviStandardSupportCode.HasValue)
                {
                    telemetryInfo.DviStandardSupport =
                        Enum.Parse<DviStandardSupport>((edidParser.DviStandardSupportCode + 1).ToString());
                }

                if (edidParser.ColorBitDepthCode.HasValue)
                {
                    telemetryInfo.ColorBitDepth =
                        Enum.Parse<ColorBitDepth>((edidParser.ColorBitDepthCode + 1).ToString());
                }

                // Digital codes are shifted by 10 so that digital and analog encodings land in
                // separate enum ranges, for example analog code 2 becomes 3 and digital code 2
                // becomes 13.
                ulong colorEncodingFormatCode = edidParser.IsDigital
                    ? edidParser.ColorEncodingFormatCode + 10
                    : edidParser.ColorEncodingFormatCode;
                telemetryInfo.ColorEncodingFormat = Enum.Parse<ColorEncodingFormat>((colorEncodingFormatCode + 1).ToString());

                // FillDriverData must run first because it sets DeviceKey. FillMonitorId also
                // hashes the serial number and manufacture year and week set above.
                FillDriverData(index, telemetryInfo);
                FillMonitorId(telemetryInfo.DeviceKey, telemetryInfo);

                // "DISPLAY" is removed case-insensitively and backslashes become underscores, so
                // "DISPLAY\ABC1234\1" gives "_ABC1234_1" and the InstanceId "Monitor_ABC1234_1".
                // An empty key falls back to "_" plus Name. Validate compares this against the
                // valid IDs, which GetAllMonitors normalizes the same way.
                var deviceKey = string.IsNullOrWhiteSpace(telemetryInfo.DeviceKey) ? ("_" + telemetryInfo.Name) :
                    telemetryInfo.DeviceKey.Replace("DISPLAY", "", StringComparison.OrdinalIgnoreCase).Replace(@"\", "_");

                var monitorInfo = new MonitorInfoEx
                {
                    InstanceId = $"Monitor{deviceKey}",
                    IsTestable = Validate(deviceKey),
                    Info = telemetryInfo
                };

                // InternalMonitorId runs a new display-config query on every read, so this line
                // queries twice. The flag is set on the same record that monitorInfo already
                // references.
                telemetryInfo.IsInternalMonitor = InternalMonitorId != null && 
                                                  telemetryInfo.DeviceKey.Contains("UID" + Convert.ToString(InternalMonitorId));
                
                return monitorInfo;
            }
            catch (Exception ex)
            {
                _log.Error(DisplayDiagnostic.CollectErrorMessage)
                    .Debug(ex, $"{nameof(CreateMonitorInfoExByIndex)}: An exception occurred while creating MonitorInfoEx");
                return null;
            }
        }

        /// <summary>
        /// Treats embedded DisplayPort, embedded UDI and internal output technologies as the
        /// built-in panel.
        /// </summary>
        private static bool IsInternalVideoOutput(User32.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY videoOutputTechnologyType)
        {
            if (videoOutputTechnologyType == User32.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED ||
                videoOutputTechnologyType == User32.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED ||
                videoOutputTechnologyType == User32.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks for the display-config buffer sizes, allocates unmanaged arrays of those sizes and
        /// queries all paths. It then returns the target ID of the first path whose output
        /// technology is internal. Returns null when no path matches or any step fails.
        /// </summary>
        private uint? GetInternalMonitorId()
        {
            var pathCount = 0u;
            var modeInfoCount = 0u;
            var result = User32.GetDisplayConfigBufferSizes(User32.QDC_FLAGS.QDC_ALL_PATHS, ref pathCount, ref modeInfoCount);
            if (result != Win32ErrorCode.ERROR_SUCCESS)
            {
                _log.Trace($"{nameof(GetInternalMonitorId)}: Fail to retrieve display config buffer size.");

                return null;
            }

            var pathInfoPtr = IntPtr.Zero;
            var modeInfoPtr = IntPtr.Zero;

            // FreeHGlobal does nothing for IntPtr.Zero, so the finally block is correct even when
            // an allocation never happened.
            try
            {
                pathInfoPtr = Marshal.AllocHGlobal((int)pathCount * Marshal.SizeOf(typeof(User32.DISPLAYCONFIG_PATH_INFO)));
                modeInfoPtr = Marshal.AllocHGlobal((int)modeInfoCount * Marshal.SizeOf(typeof(User32.DISPLAYCONFIG_MODE_INFO)));

                // The counts are passed by reference because QueryDisplayConfig resets them to the
                // number of entries written, and the loop below uses the updated pathCount.
                result = User32.QueryDisplayConfig(User32.QDC_FLAGS.QDC_ALL_PATHS, ref pathCount,
                    pathInfoPtr, ref modeInfoCount, modeInfoPtr, IntPtr.Zero);
                if (result != Win32ErrorCode.ERROR_SUCCESS)
                {
                    _log.Trace($"{nameof(GetInternalMonitorId)}: Fail to query display config.");

                    return null;
                }

                var pathInfos = new User32.DISPLAYCONFIG_PATH_INFO[pathCount];

                foreach (int j in Enumerable.Range(0, (int)pathCount))
                {
                    int dataSize = Marshal.SizeOf(typeof(User32.DISPLAYCONFIG_PATH_INFO));
                    // Element j lies j struct-sizes past the start; the second path is read at
                    // pathInfoPtr plus one struct size.
                    pathInfos[j] = (User32.DISPLAYCONFIG_PATH_INFO)Marshal.PtrToStructure(pathInfoPtr + j * dataSize, typeof(User32.DISPLAYCONFIG_PATH_INFO));
                    if (IsInternalVideoOutput(pathInfos[j].TargetInfo.OutputTechnology))
                    {
                        return pathInfos[j].TargetInfo.Id;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Trace($"{nameof(GetInternalMonitorId)}: " + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(pathInfoPtr);
                Marshal.FreeHGlobal(modeInfoPtr);
            }

            return null;
        }

        /// <summary>
        /// The Count value, which defaults to 0, sets the indices 0 to Count-1 that the helpers use
        /// to look up the numbered instance values. Monitors that fail are left out, so the list
        /// can be shorter than Count.
        /// </summary>
        public List<MonitorInfoEx> GetAllMonitors()
        {
            var monitorCount = RegistryHelper.GetRegKeyInt(@"System\CurrentControlSet\Services\monitor\Enum", "Count", 0);
            _log.Debug($"{nameof(GetAllMonitors)}: The number of active monitor is {monitorCount}.");
            _validItemIds = _displayHelper.GetValidItemIds();
            // Valid IDs are normalized to match the deviceKey form built per monitor:
            // "Monitor_ABC1234_1" becomes "_ABC1234_1".
            _validItemIds = _validItemIds.Select(x => x.Replace("Monitor", "", StringComparison.OrdinalIgnoreCase).Replace(@"\", "_")).ToList();
            var result = new List<MonitorInfoEx>(monitorCount);
            foreach (var index in Enumerable.Range(0, monitorCount))
            {
                var monitorInfo = CreateMonitorInfoExByIndex(index);
                if (monitorInfo == null)
                {
                    _log.Error(DisplayDiagnostic.CollectErrorMessage)
                        .Debug($"{nameof(GetAllMonitors)}: Fail to get monitor{index} info, skip to next.");

                    continue;
                }

                result.Add(monitorInfo);
            }

            return result;
        }

        private static int ReadIntegerValueFromRegistry(string path, string name)
        {
            using var registryKey = RegistryHelper.OpenRegistryKeyFromFullName(path);
            // Returns 0 when the value is missing.
            return RegistryHelper.GetRegKeyInt(registryKey, name, 0);
        }

        /// <summary>
        /// The outer EnumDisplayDevices call with a null name walks the adapters, and the inner
        /// call with an adapter name overwrites d with that adapter's first monitor. The adapter
        /// name is saved first because the mode query needs it. SizeOfStruct is reset before each
        /// call because the API needs it set on input.
        /// </summary>
        private ScreenResolution GetScreenResolution(string displayDeviceKey)
        {
            User32.DisplayDevice d = default;
            d.SizeOfStruct = Marshal.SizeOf(d);
            try
            {
                // The loop ends when EnumDisplayDevices returns false for an adapter index past
                // the last one.
                for (uint id = 0; User32.EnumDisplayDevices(null, id, ref d, 0); id++)
                {
                    var deviceName = d.DeviceName;
                    d.SizeOfStruct = Marshal.SizeOf(d);

                    // Retrieve specific monitor's info by deviceName.
                    User32.EnumDisplayDevices(d.DeviceName, 0, ref d, 0);
                    if (d.DeviceKey.Contains(displayDeviceKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return GetCurrentResolutionSettings(deviceName);
                    }

                    d.SizeOfStruct = Marshal.SizeOf(d);
                }
            }
            catch (Exception ex)
            {
                _log.Error(DisplayDiagnostic.CollectErrorMessage)
                    .Debug(ex, $"{nameof(displayDeviceKey)}: An exception occurred while fetching screen resolution");
            }

            return null;
        }

        /// <summary>
        /// Reads the mode currently in use. This is the meaning of the Win32 index
        /// ENUM_CURRENT_SETTINGS, which is -1. Returns null when the call fails.
        /// </summary>
        private static ScreenResolution GetCurrentResolutionSettings(string deviceName)
        {
            const int ENUM_CURRENT_SETTINGS = -1;
            User32.DevMode m = default;
            m.Size = (ushort)Marshal.SizeOf(m);
            if (User32.EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref m))
            {
                // Refer to PInvoke.User32.ChangeDisplaySettingsEx methord.
                return new ScreenResolution
                {
                    HorizontalResolution = m.PelsWidth,
                    VerticalResolution = m.PelsHeight,
                    BitsPerPel = m.BitsPerPel,
                    DisplayFrequency = m.DisplayFrequency,
                };
            }

            return null;
        }

        /// <summary>
        /// Picks the WMIMonitorID instance whose InstanceName, cut at the first underscore, matches
        /// deviceKey case-insensitively, so "DISPLAY\ABC1234\1_0" matches "DISPLAY\ABC1234\1". It
        /// decodes the name fields and derives MonitorId from them. Any failure is logged and
        /// leaves the fields unset.
        /// </summary>
        private void FillMonitorId(string deviceKey, DisplayDeviceInfo monitorInfo)
        {
            if (string.IsNullOrEmpty(deviceKey))
            {
                _log.Error("Invalid deviceKey. Skip filling the MonitorId.");
                return;
            }

            const string wmiMonitorIdQueryPath = @"root\WMI";
            const string className = "WMIMonitorID";

            using var results = new SmarterWmiHelper(wmiMonitorIdQueryPath, className).Get();
            var monitorIdInstances = results?.ToList();
            if (!monitorIdInstances?.Any() ?? true)
            {
                _log.Error("Cannot enumerate any WMIMonitorID instances. Skip filling the MonitorId.");
                return;
            }

            var instanceName = string.Empty;
            try
            {
                var monitorIdInstance = monitorIdInstances.FirstOrDefault(m =>
                    string.Equals((m.GetValueOrDefault("InstanceName", (string)null) ?? string.Empty).Split('_')[0], deviceKey, StringComparison.OrdinalIgnoreCase));

                if (monitorIdInstance == null)
                {
                    _log.Error("Unable to find a correspond MonitorId instance at monitor " + deviceKey + ". Skip filling the MonitorId.");
                    return;
                }

                monitorInfo.UserFriendlyName = AsciiCharsToString(monitorIdInstance.GetValueOrDefault("UserFriendlyName", (ushort[])null));
                monitorInfo.ProductCode = AsciiCharsToString(monitorIdInstance.GetValueOrDefault("ProductCodeID", (ushort[])null));
                monitorInfo.ManufacturerName = AsciiCharsToString(monitorIdInstance.GetValueOrDefault("ManufacturerName", (ushort[])null));

                // Field order decides the hash, so changing it changes every MonitorId.
                instanceName = monitorInfo.ManufacturerName + monitorInfo.ManufacturedYear.ToString() +
                               monitorInfo.ProductCode +
                               monitorInfo.SerialNumber + monitorInfo.ManufacturedWeek.ToString() +
                               monitorInfo.UserFriendlyName;

                if (!string.IsNullOrEmpty(instanceName))
                {
                    using var sha256 = SHA256.Create();
                    // Each of the 32 digest bytes becomes two lowercase hex digits, which gives a
                    // 64-character ID.
                    monitorInfo.MonitorId = string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(instanceName)).Select(item => item.ToString("x2")));
                    return;
                }

                _log.Error("Empty concatenated string for hashing a MonitorId at monitor " + deviceKey + ".");
                monitorInfo.MonitorId = string.Empty;
            }
            catch (Exception ex)
            {
                _log.Error(DisplayDiagnostic.CollectErrorMessage)
                    .Debug(ex, "FillMonitorId: An exception occurred while filling monitorId at monitor " + deviceKey);
            }

            // Private section
            string AsciiCharsToString(ushort[] asciiChars)
            {
                return asciiChars == null || asciiChars.Length <= 0
                    ? string.Empty
                    : Encoding.ASCII.GetString(asciiChars
                            .Select(Convert.ToByte)
                            .ToArray())
                        .Trim('\0');
            }
        }

        /// <summary>
        /// Nothing is cached here; every read repeats the display-config query.
        /// </summary>
        private uint? InternalMonitorId => GetInternalMonitorId();
        /// <summary>
        /// Exact, case-sensitive match against the list loaded by GetAllMonitors.
        /// </summary>
        private bool Validate(string itemId) => _validItemIds.Contains(itemId);

        /// <summary>
        /// GetAllMonitors replaces this list on every call.
        /// </summary>
        private List<string> _validItemIds = [];

        private readonly IDtpLog _log;
        private readonly DisplayDiagWrapperHelper _displayHelper;
        /// <summary>
        /// The monitor Enum path carries its hive for the full-name helper. The other two paths
        /// omit it and are used relative to other paths or through GetRegKeyString.
        /// </summary>
        private const string MonitorEnumRegistryPath = @"HKLM\System\CurrentControlSet\Services\monitor\Enum";
        private const string ControlSetEnumRegistryPath = @"SYSTEM\CurrentControlSet\Enum";
        private const string ControlClassEnumRegistryPath = @"System\CurrentControlSet\Control\Class";
        private const string FontDpiRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\FontDPI";
        private const string LogPixelsRegistryKey = "LogPixels";
    }
}
