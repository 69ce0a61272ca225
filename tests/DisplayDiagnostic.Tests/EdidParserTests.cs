/*
 * Feeds EdidParser two EDIDs of the example machine, a digital 1.4 one and an analog 1.3 one, and
 * checks descriptor strings, manufacture date, version, the raw digital codes, power and feature
 * flags, the preferred pixel size and the physical size. The codes stay unmapped here;
 * DisplayDiagnosticTests checks what the plug-in turns them into. A last test expects
 * ArgumentException for input one byte short or with a broken header.
 */
using Torritix.TechHub.Plugins.Helper;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    public class EdidParserTests
    {
        // The EDIDs of the example machine's monitors 0 and 1.
        private const string DigitalEdid14 =
            "00FFFFFFFFFFFF0052581924010000000C200104A52213782EEE95A3544C99260F505400000001010101010101010101010101010101" +
            "023A801871382D40582C450058C210000018000000FC00546F727269746978205031350A000000FF0054583751324D340A2020202020" +
            "000000FE004231353648414E30322E310A2000C1";
        private const string AnalogEdid13 =
            "00FFFFFFFFFFFF005B01401940E20100001501030E261E78EAEE95A3544C99260F5054BFEF808180714F010101010101010101010101" +
            "302A009851002A4030701300000000000018000000FE00565841204D4F4E49544F52530A000000FC005658313934300A202020202020" +
            "000000FE00524556204130310A2020202020008B";

        [Fact]
        public void DigitalEdid14_GivesDescriptorsCodesFeaturesAndSize()
        {
            var edid = new EdidParser(Convert.FromHexString(DigitalEdid14));

            Assert.Equal("Torritix P15", edid.ModelName);
            Assert.Equal("TX7Q2M4", edid.Serial);
            Assert.True(edid.HasServiceTag);
            Assert.Equal("B156HAN02.1", edid.VendorData);
            Assert.True(edid.TorritixMonitor);
            // The week and year are joined as "week/year"; the analog EDID below is expected to
            // give the year alone.
            Assert.Equal((12, 2022, "12/2022"), (edid.ManufactureWeek, edid.ManufactureYear, edid.ManufacturedWeekYear));
            Assert.Equal(new Version(1, 4), edid.EdidVersion);
            Assert.Equal(2.2, edid.GammaValue);
            Assert.True(edid.IsDigital);
            // Raw codes before the plug-in adds 1; for example, 5 becomes DisplayPort in the
            // collected data.
            Assert.Equal(2, edid.ColorBitDepthCode);
            Assert.Equal(5, edid.DviStandardSupportCode);
            Assert.Equal(1UL, edid.ColorEncodingFormatCode);
            Assert.Equal((false, false, true), (edid.IsStandbyModeSupported, edid.IsSuspendModeSupported, edid.IsActiveOffSupported));
            Assert.Equal((true, true, false),
                (edid.IsStandardSRgbColorSpace, edid.IsPreferredTimingModeIncludesNativeInformation, edid.IsDisplayContinousFrequency));
            Assert.Equal("1920x1080", edid.PreferredHorizontalVerticalPixels);
            // The diagonal agrees with sqrt(344² + 194²) = 394.9 mm divided by 25.4, that is 15.55
            // inches, rounded to one decimal place.
            Assert.Equal((344, 194, 15.5), (edid.WidthInMillimeters, edid.HeightInMillimeters, edid.DiagonalInInches));
        }

        [Fact]
        public void AnalogEdid13_HasNoDigitalCodesAndFallsBackToIdSerialAndSize()
        {
            var edid = new EdidParser(Convert.FromHexString(AnalogEdid13));

            Assert.False(edid.IsDigital);
            // An analog EDID has no digital depth or DVI codes, so both are null rather than 0.
            Assert.Null(edid.ColorBitDepthCode);
            Assert.Null(edid.DviStandardSupportCode);
            Assert.Equal(1UL, edid.ColorEncodingFormatCode);
            Assert.Equal("123456", edid.Serial);
            Assert.False(edid.HasServiceTag);
            Assert.Equal("VX1940", edid.ModelName);
            Assert.False(edid.TorritixMonitor);
            Assert.Equal("VXA MONITORS REV A01", edid.VendorData);
            Assert.Equal("2011", edid.ManufacturedWeekYear);
            Assert.Equal((true, true, true), (edid.IsStandbyModeSupported, edid.IsSuspendModeSupported, edid.IsActiveOffSupported));
            Assert.Equal("1280x1024", edid.PreferredHorizontalVerticalPixels);
            // Again sqrt(380² + 300²) = 484.2 mm, divided by 25.4, gives 19.06 inches, which
            // rounds to 19.1.
            Assert.Equal((380, 300, 19.1), (edid.WidthInMillimeters, edid.HeightInMillimeters, edid.DiagonalInInches));
        }

        [Fact]
        public void BytesThatAreNotAnEdid_Throw()
        {
            var edid = Convert.FromHexString(DigitalEdid14);

            // A slice of 127 bytes, one short of the full block, must be rejected.
            Assert.Throws<ArgumentException>(() => new EdidParser(edid[..127]));
            // Byte 7 ends the fixed EDID header 00 FF FF FF FF FF FF 00, so setting it to FF
            // breaks the header while keeping the length right.
            edid[7] = 0xFF;
            Assert.Throws<ArgumentException>(() => new EdidParser(edid));
        }
    }
}
