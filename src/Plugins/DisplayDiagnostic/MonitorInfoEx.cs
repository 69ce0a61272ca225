using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    ///     A monitor found in the registry, with the id and testable flag that its telemetry is reported under.
    /// </summary>
    public class MonitorInfoEx
    {
        public string InstanceId { get; set; }
        public bool IsTestable { get; set; }
        public DisplayDeviceInfo Info { get; set; }
    }
}
