using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Diagnostics.Metadata.Models;
using Torritix.TechHub.TelemetryData;
using UIEngine;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    // The three jobs as the client joins them, on the example's stand-in machine.
    public class DisplayDiagnosticTests
    {
        private const string Panel = "Monitor_TRX2419_4&2d1b6a3e&0&UID4352";
        private const string External = "Monitor_VXA1940_5&1f2e3d4c&0&UID256";
        private const string MissingDriver = "Monitor_SAM0F9E_5&1f2e3d4c&0&UID257";

        private readonly DisplayDiagnostic _plugin;

        public DisplayDiagnosticTests()
        {
            // xUnit builds a new class instance for each test, so each test reloads the machine
            // file and gets a fresh plug-in.
            StandInMachine.Load(Path.Combine(AppContext.BaseDirectory, "machine.json"));
            _plugin = new DisplayDiagnostic(null);
        }

        [Fact]
        public void GetItemIds_ListsTheWrapperMonitorsAsMonitorIds()
        {
            // The order matters: it is the order the run test below expects verdicts to be
            // consumed in.
            Assert.Equal(new[] { Panel, External, MissingDriver }, _plugin.GetItemIds(DisplayDiagnosticInfo.Guid));
        }

        [Fact]
        public void CollectData_ReportsEachMonitorWithAnEdidFromEverySource()
        {
            var data = _plugin.CollectData(CancellationToken.None);

            // Only two of the three item ids come back, both testable; MissingDriver gives no
            // entry.
            Assert.Equal(new[] { (Panel, true), (External, true) }, data.Select(d => (d.InstanceId, d.IsTestable)));
            // Uses the same string enum converter that CommodityDataCommonFormat serializes with,
            // so enum fields written as names read back.
            var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
            var panel = JsonSerializer.Deserialize<DisplayDeviceInfo>(data[0].Data, options);
            var external = JsonSerializer.Deserialize<DisplayDeviceInfo>(data[1].Data, options);

            Assert.Equal(("Torritix P15", "TX7Q2M4", true, "1920x1080@60Hz"), (panel.ModelName, panel.SerialNumber, panel.IsTorritixMonitor, panel.PreferredTimingMode));
            // The EdidParser tests give this panel the raw codes 2 for colour depth, 5 for DVI
            // support and 1 for colour encoding. Adding 1 gives Bits8 (3) and DisplayPort (6). The
            // digital encoding code lands on Rgb444YCrCb444 (12), which is 1 past Rgb444 = 11.
            Assert.Equal((SignalType.Digital, DviStandardSupport.DisplayPort, ColorBitDepth.Bits8, ColorEncodingFormat.Rgb444YCrCb444, DisplayFrequencyType.NonContinuous),
                (panel.SignalType, panel.DviStandardSupport, panel.ColorBitDepth, panel.ColorEncodingFormat, panel.DisplayFrequencyType));
            // The analog monitor has null depth and DVI codes, so these stay Unspecified (0). Its
            // encoding code 1 becomes Rgb (2), so it falls in the plain block rather than the
            // Rgb444 block.
            Assert.Equal((SignalType.Analog, DviStandardSupport.Unspecified, ColorBitDepth.Unspecified, ColorEncodingFormat.Rgb, "123456"),
                (external.SignalType, external.DviStandardSupport, external.ColorBitDepth, external.ColorEncodingFormat, external.SerialNumber));
            Assert.Equal((120, "10.0.22621.2506", "Microsoft", @"C:\Windows\system32\drivers\monitor.sys", @"MONITOR\TRX2419", @"DISPLAY\TRX2419\4&2d1b6a3e&0&UID4352"),
                (panel.TextDpi, panel.DriverVersion, panel.DriverProvider, panel.DriverPath, panel.HardwareId, panel.DeviceKey));
            Assert.Equal(new DateTime(2006, 6, 21, 0, 0, 0, DateTimeKind.Utc), panel.DriverDate.ToDateTime());
            // ProductCode and ManufacturerName match the "TRX2419" part of the Panel item id.
            Assert.Equal(("Torritix P15", "2419", "TRX"), (panel.UserFriendlyName, panel.ProductCode, panel.ManufacturerName));
            // The expected id is the lowercase hex SHA-256 of a UTF-8 string joined from
            // manufacturer "TRX", year "2022", product "2419", serial "TX7Q2M4", week "12" and
            // model "Torritix P15". The year and week are the EDID values checked in
            // EdidParserTests.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("TRX20222419TX7Q2M412Torritix P15"))), panel.MonitorId);
            Assert.Equal((1920u, 1080u, 32u, 60u, true), (panel.HorizontalResolution, panel.VerticalResolution, panel.BitsPerPixel, panel.DisplayFrequencyInHz, panel.IsInternalMonitor));
            Assert.Equal((1280u, 1024u, false), (external.HorizontalResolution, external.VerticalResolution, external.IsInternalMonitor));
            // Each port text is looked up in the machine's VideoPorts table by the monitor's
            // hardware id.
            Assert.Equal(("eDP, port 0, internal", "VGA, port 2"), (panel.VideoPort, external.VideoPort));
        }

        [Fact]
        public async Task RunDiagnostic_ReportsMissingDevicesAndTurnsVerdictsIntoResults()
        {
            // The extra id is absent from the machine, so the run should report it as NoDevice.
            var itemIds = _plugin.GetItemIds(DisplayDiagnosticInfo.Guid).Append("Monitor_NONE_1").ToList();
            var progress = new ProgressLog();
            var uiOutput = new StringWriter();

            // StandInUiEngine reads one verdict per UI test, so "Passed" goes to Panel and
            // "Failed" to External. The other two ids get no UI test and use no verdict.
            var results = await RunAsync(itemIds, new StringReader("Passed\nFailed\n"), uiOutput, progress);

            // Results are expected only for monitors that were actually tested, and Result is true
            // only for a Passed verdict.
            Assert.Equal(new[] { (Panel, "Passed", true), (External, "Failed", false) },
                results.Select(r => (r.ItemId, r.Item.OverallResult.ResultString, r.Item.OverallResult.Result)));
            // The UI is invoked with the hardware id, not the item id. The parameter name "
            // Pattern " shows as "Pattern" here, yet StandInUiEngine writes names unchanged, so
            // the trimming must happen before InvokeUI.
            Assert.Contains(@"DisplayIDM: display test on MONITOR\TRX2419\4&2d1b6a3e&0&UID4352 (Pattern=ColorBars)", uiOutput.ToString());
            Assert.Contains(progress.Updates, u => (u.DeviceId, u.Result, u.IsDiagnosticCompleted) == (MissingDriver, ResultType.DriverError, true));
            // The missing id is the last of the four items, and its completed update is expected
            // to carry overall progress 100.
            Assert.Contains(progress.Updates, u => (u.DeviceId, u.Result, u.OverallProgress) == ("Monitor_NONE_1", ResultType.NoDevice, 100));
        }

        [Fact]
        public async Task RunDiagnostic_UiEngineFailureOrCancelledWait_GivesAnErrorResult()
        {
            var brokenInput = new StringReader("Passed\n");
            // Once the reader is disposed, ReadLine throws, so StandInUiEngine.GetTestStatus fails
            // and the run must turn that failure into an Error result.
            brokenInput.Dispose();
            // Called only for its effect on the plug-in; the list it returns is discarded, and the
            // run below passes Panel directly.
            _plugin.GetItemIds(DisplayDiagnosticInfo.Guid);

            var results = await RunAsync(new List<string> { Panel }, brokenInput, new StringWriter(), new ProgressLog());

            Assert.Equal(("Error", false), (results[0].Item.OverallResult.ResultString, results[0].Item.OverallResult.Result));

            // The test status stays empty until the caller cancels the run.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Sixty blank lines each trim to an empty status, and the input does not run out
            // within the two seconds. Running out would give "Cancelled" and end the test, so only
            // the token can stop this run.
            var run = RunAsync(new List<string> { Panel }, new StringReader(new string('\n', 60)), new StringWriter(), new ProgressLog(), cancellation.Token);

            // The 20-second delay limits how long the test can hang. The run has to finish first,
            // soon after the two-second cancellation.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(20))));
            results = await run;
            Assert.Equal(("Error", false), (results[0].Item.OverallResult.ResultString, results[0].Item.OverallResult.Result));
        }

        /// <summary>
        /// DiagnosticType is left at its default, Unspecified. The SDK stub picks, by reflection,
        /// the [DiagnosticMethod] that takes DisplayDiagnosticArguments and returns its task's
        /// Result, which is cast back to the list type here.
        /// </summary>
        private async Task<List<DiagnosticsDatatypeItem<DisplayDiagnosticResult>>> RunAsync(List<string> itemIds, TextReader verdicts, TextWriter uiOutput, ProgressLog progress,
            CancellationToken cancellationToken = default)
        {
            var arguments = new DisplayDiagnosticArguments
            {
                SubTests = new List<SubTestInfo>
                {
                    new() { Key = "idiag.display.test", Parameters = new List<SubTestParameter> { new() { Name = " Pattern ", Value = "ColorBars" } } },
                },
                UiEngineInterfaceProxy = new StandInUiEngine(verdicts, uiOutput),
            };
            return (List<DiagnosticsDatatypeItem<DisplayDiagnosticResult>>)await _plugin.RunDiagnosticAsync(itemIds, arguments, progress, cancellationToken);
        }

        /// <summary>
        /// Records each report synchronously. Progress&lt;T&gt;, by contrast, posts its handler
        /// through a synchronization context or the thread pool, so some updates could arrive after
        /// the run's await and be missed by the assertions.
        /// </summary>
        private class ProgressLog : IProgress<ProgressUpdate>
        {
            public List<ProgressUpdate> Updates { get; } = new();

            public void Report(ProgressUpdate value) => Updates.Add(value);
        }
    }
}
