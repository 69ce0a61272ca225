// Stand-in for the TechHub telemetry data type of a monitor: the fields that MonitorInfoRetriever fills.
// Each enum keeps 0 for Unspecified, since the plug-in maps the EDID codes to them by adding 1.
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.TelemetryData
{
    public enum SignalType
    {
        Unspecified,
        Analog,
        Digital,
    }

    public enum DisplayFrequencyType
    {
        Unspecified,
        NonContinuous,
        Continuous,
    }

    public enum DviStandardSupport
    {
        Unspecified,
        Undefined,
        Dvi,
        HdmiA,
        HdmiB,
        Mddi,
        DisplayPort,
    }

    public enum ColorBitDepth
    {
        Unspecified,
        Undefined,
        Bits6,
        Bits8,
        Bits10,
        Bits12,
        Bits14,
        Bits16,
        Reserved,
    }

    public enum ColorEncodingFormat
    {
        Unspecified,
        Monochrome,
        Rgb,
        NonRgb,
        Undefined,
        Rgb444 = 11,
        Rgb444YCrCb444,
        Rgb444YCrCb422,
        Rgb444YCrCb444YCrCb422,
    }

    public class DisplayDeviceInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsTorritixMonitor { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
        public bool HasServiceTag { get; set; }
        public string VendorSpecificData { get; set; }
        public int WidthInMillimeters { get; set; }
        public int HeightInMillimeters { get; set; }
        public double DiagonalInInches { get; set; }
        public int TextDpi { get; set; }
        public int ManufacturedYear { get; set; }
        public int ManufacturedWeek { get; set; }
        public string ManufacturedWeekYear { get; set; }
        public string PreferredTimingMode { get; set; }
        public SignalType SignalType { get; set; }
        public DisplayFrequencyType DisplayFrequencyType { get; set; }
        public bool IsPreferredTimingModeIncludesNativeInformation { get; set; }
        public bool IsStandardSRgbColorSpace { get; set; }
        public bool IsActiveOffSupported { get; set; }
        public bool IsSuspendModeSupported { get; set; }
        public bool IsStandbyModeSupported { get; set; }
        public string EdidVersion { get; set; }
        public double GammaValue { get; set; }
        public string VideoPort { get; set; }
        public List<string> Capability { get; } = new();
        public DviStandardSupport DviStandardSupport { get; set; }
        public ColorBitDepth ColorBitDepth { get; set; }
        public ColorEncodingFormat ColorEncodingFormat { get; set; }
        public string DriverVersion { get; set; }
        public string DriverPath { get; set; }
        public string DriverProvider { get; set; }
        public Timestamp DriverDate { get; set; }
        public string DeviceKey { get; set; }
        public uint? HorizontalResolution { get; set; }
        public uint? VerticalResolution { get; set; }
        public uint? BitsPerPixel { get; set; }
        public uint? DisplayFrequencyInHz { get; set; }
        public string HardwareId { get; set; }
        public string UserFriendlyName { get; set; }
        public string ProductCode { get; set; }
        public string ManufacturerName { get; set; }
        public string MonitorId { get; set; }
        public bool IsInternalMonitor { get; set; }
    }
}
