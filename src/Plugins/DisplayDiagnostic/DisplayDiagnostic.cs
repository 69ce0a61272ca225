/*
 * Runs an interactive display test for each monitor and reports its progress and results.
 * GetItemIds builds an ItemIdMapper from the lazily created DisplayDiagWrapperHelper, turning the
 * wrapper's device ids into "Monitor..." keys. RunDisplayDiagAsync later uses the same mapper to
 * turn those keys back into device ids, so GetItemIds must run first or the mapped id is null.
 * RunDisplayDiagAsync filters monitors through GetDeviceStatus, stores the sub-test list and UI
 * engine proxy in fields, and awaits RunTestAsync for each usable monitor in turn. CollectData
 * hands telemetry collection to a MonitorInfoRetriever that is built on first use.
 */
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Diagnostics.Metadata.Models;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Extensions;
using Torritix.TechHub.Plugins;
using DiagWrapperCallbackData;
using DisplayDiagnosticPlugin;
using Google.Protobuf.WellKnownTypes;
using System.Runtime.InteropServices;
using UIEngine;
using VideoPortDiag;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    ///     This plugin performs the display diagnostic tests.
    /// </summary>
    [Plugin(Id, Name, Version = Version, Description = Description)]
    public class DisplayDiagnostic : BaseDiagnosticPlugin
    {
        private const string Id = "{95c31af3-78ff-409d-8064-a4767bcba263}";
        private const string Name = "Display Diagnostics Plugin";
        private const string LogId = "DispDiag";
        private const string DiagId = "D1401";

        private const string REKey = "Display_D1401";
        private const string TestKey = "idiag.display.test";
        private const string Version = "1.0.0.0";
        private const string Description = "Run display diagnostic tests";
        /// <summary>
        /// Set only by GetItemIds and rebuilt on each call; while it is null, RunTestAsync gets a
        /// null device id through its null-conditional lookup.
        /// </summary>
        ItemIdMapper _itemIdMap;

        /// <summary>
        /// Replaced by arguments.SubTests on every run that finds monitors, and searched by test
        /// key to get the parameters for the UI test.
        /// </summary>
        private List<SubTestInfo> _allSubTests = new ();

        /// <summary>
        /// Lazy holds off building the retriever until CollectData first reads Value, and the same
        /// retriever is reused after that.
        /// </summary>
        private Lazy<IMonitorInfoRetriever> _retriever;

        internal const string ErrorMessage = "Failure during the display diagnostic";
        internal const string CollectErrorMessage = "Failure executing the display Telemetry Data Collection.";
        internal const string IdmName = "DisplayIDM";
        /// <summary>
        /// Upper limit on how long RunTestAsync polls the UI engine for a status before the wait is
        /// cancelled.
        /// </summary>
        private static readonly TimeSpan UiTestTimeout = TimeSpan.FromMinutes(30);

        private IDiagWrapperHelper _displayWrapper;

        private uiEngineServerInterfaces _uiEngineInterfaceProxy;

        /// <summary>
        /// EnsureInitialized creates the helper on first access and returns the stored instance
        /// after that, so GetItemIds and the cancel registration share one wrapper.
        /// </summary>
        private IDiagWrapperHelper DisplayWrapper =>
            LazyInitializer.EnsureInitialized(ref _displayWrapper, () => new DisplayDiagWrapperHelper());


        /// <summary>
        /// Constructor initializes the _log.
        /// </summary>
        public DisplayDiagnostic(IAgent agent)
            : base(LogId, DisplayDiagnosticInfo.Guid)
        {
            // The factory captures _log, which the base constructor has already set up, so the
            // retriever logs through the plugin's logger.
            _retriever = new Lazy<IMonitorInfoRetriever>(() => new MonitorInfoRetriever(_log));
            _log.Verbose("Constructed DisplayDiagnostic");
        }
        /// <inheritdoc />
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // Rebuilt on each call so that the keys match the wrapper's current device list;
            // RunTestAsync reads this same instance.
            _itemIdMap = new ItemIdMapper(DisplayWrapper);
            return _itemIdMap.GetValidItemIds();
        }

        /// <summary>
        ///     Method for a Plugin to collect data to be returned to the Client Application.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.Value.CollectData(cancellationToken);
        }

        private string GetTestName()
        {
            return "Display - Functional Tests";
        }

        private string GetTestKey()
        {
            return TestKey;
        }

        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<DisplayDiagnosticResult>>> RunDisplayDiagAsync(List<string> itemIDs, DisplayDiagnosticArguments arguments, IProgress<ProgressUpdate> progress,
           CancellationToken cancellationToken)
        {
            var display = new DisplayDiagnosticResult();

            // Each tuple carries the item id (Item1) and two flags that the branches below read:
            // Item2 false means the device is absent, and Item3 true means a driver error.
            var monitors = GetDeviceStatus(display.Metadata.GetDatatypeGuid(), itemIDs, progress, GetTestName(), GetTestKey(), 0, WindowsNativeConstants.GUID_DEVCLASS_MONITOR);

            // With no monitors, the method returns an empty list and leaves the sub-test and proxy
            // fields as they were.
            if (!monitors.Any())
            {
                return new ();
            }

            _allSubTests = arguments.SubTests;
            _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

            var results = new List<DiagnosticsDatatypeItem<DisplayDiagnosticResult>>();

            var deviceIndex = 1;
            var totalDeviceCount = monitors.Count();
            foreach (var monitor in monitors)
            {
                // This is a percentage by device count; with 3 monitors it gives 33, 66 and then
                // 100.
                var deviceProgress = (int)((deviceIndex * 100.0) / totalDeviceCount);

                // Absent monitors and monitors with driver errors only get a progress update and
                // add no entry to the results.
                if (!monitor.Item2)
                {
                    SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), monitor.Item1, deviceProgress);
                }
                else if (monitor.Item3)
                {
                    SendDeviceDriverErrorProgressUpdate(progress, GetTestName(), GetTestKey(), deviceProgress, monitor.Item1);
                }
                else
                {
                    // Each test is awaited before the next one starts, so the devices run one at a
                    // time over the shared fields and the shared wrapper.
                    results.Add(new DiagnosticsDatatypeItem<DisplayDiagnosticResult>(
                        await RunTestAsync(arguments.GetDiagnosticType(), monitor.Item1, progress, deviceIndex, totalDeviceCount, cancellationToken),
                        monitor.Item1, DateTimeOffset.UtcNow));
                }
                deviceIndex++;
            }
            return results;
        }

        private async Task<DisplayDiagnosticResult> RunTestAsync(DisplayDiagnosticType diagnosticType, string itemId, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // Turns the "Monitor..." key back into the wrapper's raw device id, or null if
            // GetItemIds never produced that key.
            string diagnosticItemId = _itemIdMap?.GetItemIdMappedValue(itemId);

            // Starts as a failure with an empty string, and that is what is returned if no
            // interactive test runs, for example when the proxy is null.
            DisplayDiagnosticResult result = new DisplayDiagnosticResult
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty,
                }
            };

            var progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                Result = ResultType.Running,
                ResultKey = GetMappedResultKey(ResultType.Running),
                TestName = GetTestName(),
                TestKey = GetTestKey(),
                DeviceId = itemId,
                StatusCode = DiagId,
                REKey = REKey,
            };

            // Because the token is passed to Task.Run, a token that is already cancelled makes the
            // awaited task throw before the body runs.
            return await Task.Run(async () =>
            {
                // While the test runs, cancelling the token sets the wrapper's cancel flag;
                // disposing the registration stops that once the block ends.
                using (cancellationToken.Register(() => DisplayWrapper.SetCancelFlag(true)))
                {
                    try
                    {
                        // A clone is reported because progressData keeps changing afterwards and
                        // must not change snapshots already handed out.
                        progress?.Report(progressData.Clone());

                        _log.Debug($"{nameof(DisplayDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                        string testStatus = string.Empty;

                        // Fire UI Engine First
                        if (_uiEngineInterfaceProxy != null)
                        {
                            // For DISPLAY, GetDiagnostics returns a list with one interactive
                            // entry keyed by TestKey.
                            List<DIAGNOSTIC_INFO> diagnosticInfoList = GetDiagnostics(COMMODITY_TYPE.DISPLAY);
                            if (diagnosticInfoList == null)
                            {
                                _log.Error(ErrorMessage).Debug("Display diagnostic information was not retrieved.");
                                return result;
                            }

                            foreach (var diagnosticInfo in diagnosticInfoList)
                            {
                                if (!diagnosticInfo.IsInteractive)
                                    continue;

                                List<SubTestParam> subtestParams = new List<SubTestParam>();
                                // This takes the first sub-test whose Key matches; if none
                                // matches, the UI is called with an empty parameter list.
                                SubTestInfo subtestInfo = _allSubTests?.Where(x => x.Key == diagnosticInfo.DiagTestKey).FirstOrDefault();

                                subtestInfo?.Parameters?.ForEach(parameter =>
                                {
                                    subtestParams.Add(
                                            new SubTestParam
                                            {
                                                Name = parameter?.Name?.Trim(),
                                                Value = parameter?.Value,
                                            });
                                });

                                // The UI is started with IdmName and the mapped device id, and the
                                // call is awaited before status polling begins.
                                await _uiEngineInterfaceProxy.InvokeUI(IdmName, 0,
                                    diagnosticItemId, subtestParams, cancellationToken);

                                // The linked source cancels when the caller cancels or after
                                // UiTestTimeout; the canceled Task.Delay then throws into the
                                // catch below, giving an Error result.
                                using var uiTestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                uiTestTimeout.CancelAfter(UiTestTimeout);
                                // An empty status means the UI test is still running. Polling
                                // happens once per second until a non-empty status comes back.
                                while (testStatus == string.Empty)
                                {
                                    await Task.Delay(TimeSpan.FromSeconds(1), uiTestTimeout.Token);
                                    testStatus = await _uiEngineInterfaceProxy.GetTestStatus();
                                }

                                await _uiEngineInterfaceProxy.GetTestErrorCodes();

                                // Duration is the time since the first Running report.
                                progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                                progressData.Progress = 100;

                                // The status text is mapped to a ResultType and then to a key;
                                // EvaluateOverallResult turns that key into the result string and
                                // the pass flag.
                                progressData.Result = GetMappedResultType(testStatus);
                                progressData.ResultKey = GetMappedResultKey(progressData.Result);

                                (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                            }
                        }
                        // End of firing UI Engine
                    }
                    catch (Exception displayDiagEx)
                    {
                        // Any exception, including a timeout or a cancellation during polling, is
                        // reported as Error rather than passed on.
                        progressData.Result = ResultType.Error;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);

                        (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                        _log.Error(ErrorMessage).Debug($"The Display diagnostic failed: {displayDiagEx.Message}");
                    }
                    finally
                    {
                        // Overall progress counts finished devices; device 2 of 3 gives (2/3)*100
                        // = 66.67, which truncates to 66.
                        progressData.OverallProgress = (int)((deviceIndex * 1D / totalDeviceCount) * 100);
                        progressData.IsDiagnosticCompleted = true;

                        // The last device always reports exactly 100.
                        if (deviceIndex == totalDeviceCount)
                        {
                            if (progressData.OverallProgress != 100)
                            {
                                progressData.OverallProgress = 100;
                            }
                        }

                        // The final snapshot is marked completed, with the result and the overall
                        // progress.
                        progress?.Report(progressData.Clone());

                        _log.Info($"{nameof(DisplayDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                    }

                    return result;
                }
            }, cancellationToken).ConfigureAwait(false);
        }


        /// <summary>
        /// Any commodity type other than DISPLAY throws; for DISPLAY it returns one interactive
        /// entry built from the plugin name, DiagId, REKey and TestKey.
        /// </summary>
        private static List<DIAGNOSTIC_INFO> GetDiagnostics(COMMODITY_TYPE commodityType)
        {
            var diagList = new List<DIAGNOSTIC_INFO>();

            if (commodityType != COMMODITY_TYPE.DISPLAY)
            {
                throw new InvalidOperationException($"Invalid commodity type {commodityType}");
            }

            var display = new DIAGNOSTIC_INFO(Name, DiagId, 1, REKey, isInteract: true, diagTestKey: TestKey);

            diagList.Add(display);
            return diagList;
        }

        /// <summary>
        /// Two-way naming between the keys the plugin exposes and the device ids the wrapper uses,
        /// built once when the mapper is constructed.
        /// </summary>
        private class ItemIdMapper
        {
            private IDiagWrapperHelper _wrapperHelper;
            private readonly Dictionary<string, string> _itemIdMap;

            public ItemIdMapper(IDiagWrapperHelper wrapperHelper)
            {
                _wrapperHelper = wrapperHelper;
                _itemIdMap = CreateItemIdMap();
            }
            private Dictionary<string, string> CreateItemIdMap()
            {
                // Example: "MONITOR\ABC\1" loses every "Monitor" in any case to give "\ABC\1", the
                // backslashes become "_ABC_1", and the key is "Monitor_ABC_1". Two ids that give
                // the same key make ToDictionary throw.
                return _wrapperHelper.GetValidItemIds()
                                          .ToDictionary(x => $"Monitor{x.Replace("Monitor", string.Empty, StringComparison.OrdinalIgnoreCase).Replace("\\", "_")}",
                                                        x => x);
            }

            public List<string> GetValidItemIds() => _itemIdMap.Keys.ToList();

            public string GetItemIdMappedValue(string dtpItemId)
            {
                // An unknown key returns null instead of throwing.
                if (!_itemIdMap.TryGetValue(dtpItemId, out var deviceId))
                {
                    return null;
                }
                return deviceId;
            }
        }
    }

    /// <summary>
    /// Display wrapper helper that also holds a video port wrapper and passes telemetry port
    /// lookups on to it by hardware id.
    /// </summary>
    internal class DisplayDiagWrapperHelper : BaseDiagWrapperHelper<DisplayDiagWrapper>
    {
        private readonly VideoPortDiagWrapper _videoPortWrapper;

        public DisplayDiagWrapperHelper()
        {
            // The video port wrapper is created right away with the helper, not on first use.
            _videoPortWrapper = new VideoPortDiagWrapper();
        }

        public string GetPortInformationForTelemetry(string hardwareId)
        {
            return _videoPortWrapper.GetPortInformationForTelemetry(hardwareId);
        }

    }
}
