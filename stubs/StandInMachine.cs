// Stand-in for the Windows PC that the plug-in inspects: its registry, WMI, user32 display calls and device
// manager, all read from one JSON file loaded with StandInMachine.Load. With none loaded the machine is empty.
using System.Runtime.InteropServices;
using System.Text.Json;
using PInvoke;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

namespace Torritix.Client.Framework.Common
{
    public class StandInMachine
    {
        public Dictionary<string, Dictionary<string, JsonElement>> Registry { get; set; } = new();
        public Dictionary<string, List<JsonElement>> Wmi { get; set; } = new();
        public List<StandInDisplay> Displays { get; set; } = new();
        public Dictionary<string, Dictionary<string, int>> Devices { get; set; } = new();
        public Dictionary<string, List<string>> DiagWrappers { get; set; } = new();
        public Dictionary<string, string> VideoPorts { get; set; } = new();

        public static StandInMachine Current { get; private set; } = new();

        public static void Load(string path)
        {
            Current = JsonSerializer.Deserialize<StandInMachine>(File.ReadAllText(path));
        }

        /// <summary>
        ///     The entry of a table whose key matches ignoring case, as Windows matches key paths and ids.
        /// </summary>
        public static T Find<T>(Dictionary<string, T> table, string key)
        {
            return table.FirstOrDefault(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }

    public class StandInDisplay
    {
        public string Adapter { get; set; }
        public string MonitorKey { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint BitsPerPel { get; set; }
        public uint Frequency { get; set; }
        public uint TargetId { get; set; }
        public User32.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY OutputTechnology { get; set; }
    }

    public class StandInRegistryKey : IDisposable
    {
        private readonly Dictionary<string, JsonElement> _values;

        public StandInRegistryKey(Dictionary<string, JsonElement> values)
        {
            _values = values;
        }

        /// <summary>
        ///     A number is a DWORD, text REG_SZ, a list of text REG_MULTI_SZ and a list of numbers REG_BINARY.
        /// </summary>
        public object GetValue(string name)
        {
            if (!_values.TryGetValue(name, out var value))
            {
                return null;
            }

            return value.ValueKind switch
            {
                JsonValueKind.Number => value.GetInt32(),
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Array when value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String) =>
                    value.EnumerateArray().Select(item => item.GetString()).ToArray(),
                JsonValueKind.Array => value.EnumerateArray().Select(item => item.GetByte()).ToArray(),
                _ => null,
            };
        }

        public void Dispose()
        {
        }
    }

    public static class RegistryHelper
    {
        /// <summary>
        ///     Opens a key by its full name: the hive, all before the first backslash, is dropped.
        /// </summary>
        public static StandInRegistryKey OpenRegistryKeyFromFullName(string fullName)
        {
            return OpenLocalMachineKey(fullName[(fullName.IndexOf('\\') + 1)..]);
        }

        public static string GetRegKeyString(StandInRegistryKey key, string name) => key?.GetValue(name) as string;

        public static string GetRegKeyString(string path, string name)
        {
            using var key = OpenLocalMachineKey(path);
            return GetRegKeyString(key, name);
        }

        public static int GetRegKeyInt(StandInRegistryKey key, string name, int defaultValue) => key?.GetValue(name) as int? ?? defaultValue;

        public static int GetRegKeyInt(string path, string name, int defaultValue)
        {
            using var key = OpenLocalMachineKey(path);
            return GetRegKeyInt(key, name, defaultValue);
        }

        private static StandInRegistryKey OpenLocalMachineKey(string path)
        {
            var values = StandInMachine.Find(StandInMachine.Current.Registry, path);
            return values == null ? null : new StandInRegistryKey(values);
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public record WmiObject(JsonElement Properties);

    public class WmiObjectCollection : List<WmiObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SmarterWmiHelper
    {
        private readonly string _scope;
        private readonly string _className;

        public SmarterWmiHelper(string scope, string className)
        {
            _scope = scope;
            _className = className;
        }

        public WmiObjectCollection Get()
        {
            var objects = new WmiObjectCollection();
            objects.AddRange((StandInMachine.Find(StandInMachine.Current.Wmi, $"{_scope}:{_className}") ?? new()).Select(item => new WmiObject(item)));
            return objects;
        }
    }

    public static class WmiQueryHelper
    {
        public static string QuerySystemDriverProperty(string serviceName)
        {
            using var drivers = new SmarterWmiHelper(@"root\CIMV2", "Win32_SystemDriver").Get();
            return drivers.FirstOrDefault(driver => string.Equals(driver.GetValueOrDefault("Name", (string)null), serviceName, StringComparison.OrdinalIgnoreCase))
                ?.GetValueOrDefault("PathName", (string)null);
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class WmiObjectExtensions
    {
        /// <summary>
        ///     The property converted to T (a number asked as text gives its digits), or the default when missing.
        /// </summary>
        public static T GetValueOrDefault<T>(this WmiObject wmiObject, string name, T defaultValue)
        {
            if (!wmiObject.Properties.TryGetProperty(name, out var value))
            {
                return defaultValue;
            }

            return typeof(T) == typeof(string) && value.ValueKind == JsonValueKind.Number ? (T)(object)value.GetRawText() : value.Deserialize<T>();
        }
    }
}

namespace PInvoke
{
    public enum Win32ErrorCode
    {
        ERROR_SUCCESS = 0,
    }

    public static class User32
    {
        public enum QDC_FLAGS : uint
        {
            QDC_ALL_PATHS = 1,
        }

        public enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
        {
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED = 13,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000,
        }

        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public uint Id;
            public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY OutputTechnology;
        }

        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_TARGET_INFO TargetInfo;
        }

        public struct DISPLAYCONFIG_MODE_INFO
        {
        }

        public struct DisplayDevice
        {
            public int SizeOfStruct;
            public string DeviceName;
            public string DeviceKey;
        }

        public struct DevMode
        {
            public ushort Size;
            public uint BitsPerPel;
            public uint PelsWidth;
            public uint PelsHeight;
            public uint DisplayFrequency;
        }

        public static Win32ErrorCode GetDisplayConfigBufferSizes(QDC_FLAGS flags, ref uint numPathArrayElements, ref uint numModeInfoArrayElements)
        {
            // Flags are ignored here, and one path per listed display is counted with zero mode
            // entries, whereas Windows counts the paths and modes that the flags select.
            numPathArrayElements = (uint)StandInMachine.Current.Displays.Count;
            numModeInfoArrayElements = 0;
            return Win32ErrorCode.ERROR_SUCCESS;
        }

        /// <summary>
        ///     Writes one path a display, its target id and output technology, into the caller's buffer.
        /// </summary>
        public static Win32ErrorCode QueryDisplayConfig(QDC_FLAGS flags, ref uint numPathArrayElements, IntPtr pathArray,
            ref uint numModeInfoArrayElements, IntPtr modeInfoArray, IntPtr currentTopologyId)
        {
            // Only the target id and output technology of each path are written, and the mode
            // array and topology pointer are left untouched. Windows fills the source, target and
            // mode details of each path.
            var displays = StandInMachine.Current.Displays.Take((int)numPathArrayElements).ToList();
            for (var i = 0; i < displays.Count; i++)
            {
                var path = new DISPLAYCONFIG_PATH_INFO
                {
                    TargetInfo = new DISPLAYCONFIG_PATH_TARGET_INFO { Id = displays[i].TargetId, OutputTechnology = displays[i].OutputTechnology },
                };
                Marshal.StructureToPtr(path, pathArray + i * Marshal.SizeOf<DISPLAYCONFIG_PATH_INFO>(), false);
            }

            numPathArrayElements = (uint)displays.Count;
            numModeInfoArrayElements = 0;
            return Win32ErrorCode.ERROR_SUCCESS;
        }

        /// <summary>
        ///     With no device: the adapter of that number; with an adapter's name: its monitor 0.
        /// </summary>
        public static bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DisplayDevice lpDisplayDevice, uint dwFlags)
        {
            var displays = StandInMachine.Current.Displays;
            if (lpDevice == null)
            {
                if (iDevNum >= displays.Count)
                {
                    return false;
                }

                lpDisplayDevice.DeviceName = displays[(int)iDevNum].Adapter;
                return true;
            }

            var display = displays.FirstOrDefault(d => d.Adapter == lpDevice);
            // An adapter has only monitor 0 here, and dwFlags and the struct's size field are
            // ignored. Windows enumerates every monitor on an adapter by index and expects the
            // size field to be set.
            if (display == null || iDevNum != 0)
            {
                return false;
            }

            lpDisplayDevice.DeviceName = display.Adapter + @"\Monitor0";
            lpDisplayDevice.DeviceKey = display.MonitorKey;
            return true;
        }

        public static bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DevMode lpDevMode)
        {
            // Any iModeNum gives the same single mode here, whereas Windows gives a different mode
            // per index, or the current one for ENUM_CURRENT_SETTINGS, and returns false after the
            // last.
            var display = StandInMachine.Current.Displays.FirstOrDefault(d => d.Adapter == lpszDeviceName);
            if (display == null)
            {
                return false;
            }

            lpDevMode.PelsWidth = display.Width;
            lpDevMode.PelsHeight = display.Height;
            lpDevMode.BitsPerPel = display.BitsPerPel;
            lpDevMode.DisplayFrequency = display.Frequency;
            return true;
        }
    }
}
