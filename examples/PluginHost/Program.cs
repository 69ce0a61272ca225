/*
 * Loads a machine description from the path in the first argument, or from machine.json beside the
 * executable, then drives DisplayDiagnostic as a TechHub client would. It asks for item ids,
 * prints the collected telemetry, and runs an interactive diagnostic on those ids. That run gets
 * one sub-test with a Pattern parameter and a UI engine proxy on the console streams.
 * ConsoleProgress reports progress, and each result's overall outcome is printed at the end.
 * Loading comes first so the description is in place before the plug-in is created.
 */
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Diagnostics.Metadata.Models;
using Torritix.TechHub.Plugins;
using UIEngine;

namespace PluginHost
{
    /// <summary>
    ///     Does the TechHub client's part for the display diagnostics plug-in, on the stand-in machine.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            StandInMachine.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "machine.json"));
            var plugin = new DisplayDiagnostic(null);

            var itemIds = plugin.GetItemIds(DisplayDiagnosticInfo.Guid);
            Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");

            foreach (var data in plugin.CollectData(CancellationToken.None))
            {
                Console.WriteLine($"Telemetry {data.InstanceId} (testable: {data.IsTestable}): {data.Data}");
            }

            var arguments = new DisplayDiagnosticArguments
            {
                DiagnosticType = DisplayDiagnosticType.Interactive,
                SubTests = new List<SubTestInfo>
                {
                    new() { Key = "idiag.display.test", Parameters = new List<SubTestParameter> { new() { Name = "Pattern", Value = "ColorBars" } } },
                },
                UiEngineInterfaceProxy = new StandInUiEngine(Console.In, Console.Out),
            };
            // The returned collection is cast to a concrete list, so any other returned type
            // throws InvalidCastException here.
            var results = (List<DiagnosticsDatatypeItem<DisplayDiagnosticResult>>)await plugin.RunDiagnosticAsync(itemIds, arguments, new ConsoleProgress(), CancellationToken.None);
            foreach (var result in results)
            {
                Console.WriteLine($"Result {result.ItemId}: {result.Item.OverallResult.ResultString} (passed: {result.Item.OverallResult.Result})");
            }
        }

        private class ConsoleProgress : IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate value)
            {
                Console.WriteLine($"Progress {value.DeviceId}: {value.ResultKey}, test {value.Progress}%, overall {value.OverallProgress}%");
            }
        }
    }
}
