/*
 * Checks and decodes the 128-byte base block of a display's EDID into named properties. The
 * constructor keeps a reference to the caller's array, and each property re-reads its bytes on
 * every access. Text fields come from the four 18-byte display descriptors through
 * GetDescriptorTexts. Resolution and size come from the first detailed timing through TimingValue.
 * Serial falls back to the numeric ID serial, and the physical size falls back to the coarse
 * centimetre fields, when the first source gives nothing.
 */
using System.Buffers.Binary;
using System.Text;

namespace Torritix.TechHub.Plugins.Helper
{
    /// <summary>
    ///     Reads the 128-byte base block of a VESA E-EDID 1.3/1.4.
    /// </summary>
    public class EdidParser
    {
        private const int BaseBlockLength = 128;
        private const byte MonitorNameTag = 0xFC;
        private const byte SerialStringTag = 0xFF;
        private const byte DataStringTag = 0xFE;
        private const int FirstDetailedTiming = 54;
        private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };
        private static readonly int[] DescriptorOffsets = { 54, 72, 90, 108 };

        private readonly byte[] _edid;

        public EdidParser(byte[] edid)
        {
            // A longer array is accepted, and every offset read here stays below 128.
            if (edid == null || edid.Length < BaseBlockLength || !edid.AsSpan(0, Header.Length).SequenceEqual(Header))
            {
                throw new ArgumentException("The data is not an EDID base block.", nameof(edid));
            }

            _edid = edid;
        }

        public string ModelName => GetDescriptorTexts(MonitorNameTag).FirstOrDefault();

        public string Serial
        {
            get
            {
                var serialNumber = BinaryPrimitives.ReadUInt32LittleEndian(_edid.AsSpan(12, 4));
                // Descriptor text wins; otherwise bytes 12–15 are read little-endian, so 0x39 0x30
                // 0x00 0x00 gives "12345", and zero gives null.
                return GetDescriptorTexts(SerialStringTag).FirstOrDefault() ?? (serialNumber != 0 ? serialNumber.ToString() : null);
            }
        }

        /// <summary>
        ///     The serial is a text tag from the serial string descriptor, not the ID serial number.
        /// </summary>
        public bool HasServiceTag => GetDescriptorTexts(SerialStringTag).Any();

        public string VendorData => string.Join(" ", GetDescriptorTexts(DataStringTag));

        public bool TorritixMonitor => ModelName?.StartsWith("Torritix", StringComparison.OrdinalIgnoreCase) ?? false;

        public int ManufactureWeek => _edid[16];

        public int ManufactureYear => _edid[17] + 1990;

        public string ManufacturedWeekYear => ManufactureWeek is 0 or 0xFF ? $"{ManufactureYear}" : $"{ManufactureWeek}/{ManufactureYear}";

        public Version EdidVersion => new(_edid[18], _edid[19]);

        /// <summary>
        /// Byte 23 stores gamma × 100 − 100, so 120 gives 2.2.
        /// </summary>
        public double GammaValue => (_edid[23] + 100) / 100.0;

        public bool IsDigital => IsBitSet(20, 7);

        /// <summary>
        /// Bits 6–4 of byte 20, so 0xA5 gives 2, while DviStandardSupportCode takes the low nibble,
        /// 5.
        /// </summary>
        public int? ColorBitDepthCode => HasDigitalInterfaceCodes ? (_edid[20] >> 4) & 0x07 : null;

        public int? DviStandardSupportCode => HasDigitalInterfaceCodes ? _edid[20] & 0x0F : null;

        public bool IsStandbyModeSupported => IsBitSet(24, 7);

        public bool IsSuspendModeSupported => IsBitSet(24, 6);

        public bool IsActiveOffSupported => IsBitSet(24, 5);

        public ulong ColorEncodingFormatCode => (ulong)(_edid[24] >> 3) & 0x03;

        public bool IsStandardSRgbColorSpace => IsBitSet(24, 2);

        public bool IsPreferredTimingModeIncludesNativeInformation => IsBitSet(24, 1);

        public bool IsDisplayContinousFrequency => IsBitSet(24, 0);

        /// <summary>
        /// Each value joins a low byte with a nibble of a shared byte: byte 56 = 0x80 and upper
        /// nibble 7 of byte 58 give 0x780 = 1920.
        /// </summary>
        public string PreferredHorizontalVerticalPixels =>
            $"{TimingValue(2, 4, true)}x{TimingValue(5, 7, true)}";

        public int WidthInMillimeters => TimingValue(12, 14, true) is var width and not 0 ? width : _edid[21] * 10;

        public int HeightInMillimeters => TimingValue(13, 14, false) is var height and not 0 ? height : _edid[22] * 10;

        /// <summary>
        /// For example, 527 × 296 mm gives about 604.4 mm, which is 23.797 inches and rounds to
        /// 23.8.
        /// </summary>
        public double DiagonalInInches => Math.Round(Math.Sqrt(Math.Pow(WidthInMillimeters, 2) + Math.Pow(HeightInMillimeters, 2)) / 25.4, 1);

        /// <summary>
        /// Before version 1.4, those bits of byte 20 do not hold colour depth and interface codes,
        /// so both properties give null.
        /// </summary>
        private bool HasDigitalInterfaceCodes => IsDigital && EdidVersion >= new Version(1, 4);

        private bool IsBitSet(int index, int bit) => (_edid[index] & (1 << bit)) != 0;

        /// <summary>
        ///     A 12-bit value of the first detailed timing: 8 low bits, and 4 high bits in the upper or lower nibble.
        /// </summary>
        private int TimingValue(int lowIndex, int highIndex, bool upperNibble)
        {
            var high = _edid[FirstDetailedTiming + highIndex];
            return _edid[FirstDetailedTiming + lowIndex] | ((upperNibble ? high >> 4 : high & 0x0F) << 8);
        }

        /// <summary>
        ///     Texts of the display descriptors with that tag: they end at 0x0A and are trimmed.
        /// </summary>
        private IEnumerable<string> GetDescriptorTexts(byte tag)
        {
            // A descriptor whose first two bytes are zero is a display descriptor rather than a
            // timing. Its tag is at byte 3, and its 13 text bytes start at byte 5, cut at the
            // first line feed and trimmed. Each matching descriptor yields one string.
            return DescriptorOffsets
                .Where(offset => _edid[offset] == 0 && _edid[offset + 1] == 0 && _edid[offset + 3] == tag)
                .Select(offset => Encoding.ASCII.GetString(_edid, offset + 5, 13).Split('\n')[0].Trim());
        }
    }
}
