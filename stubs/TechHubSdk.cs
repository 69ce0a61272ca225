// Stand-in for the TechHub SDK, the client's side of the plug-in contract: attributes, logging, the diagnostic
// base class, progress, results, arguments and metadata, as far as the display diagnostics plug-in calls them.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf.WellKnownTypes;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Diagnostics.Metadata.Models;
using Torritix.TechHub.Metadata.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using UIEngine;

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
        public string Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Verbose(string message);
        IDtpLog Trace(string message);
        IDtpLog Info(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Error(string message);
    }

    public class ConsoleDtpLog : IDtpLog
    {
        private readonly string _logId;

        public ConsoleDtpLog(string logId)
        {
            _logId = logId;
        }

        public IDtpLog Verbose(string message) => Write(nameof(Verbose), message);
        public IDtpLog Trace(string message) => Write(nameof(Trace), message);
        public IDtpLog Info(string message) => Write(nameof(Info), message);
        public IDtpLog Debug(string message) => Write(nameof(Debug), message);
        public IDtpLog Debug(Exception exception, string message) => Write(nameof(Debug), $"{message}: {exception.Message}");
        public IDtpLog Error(string message) => Write(nameof(Error), message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{_logId}] {level}: {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Common
{
    public enum ResultType
    {
        Unspecified,
        Running,
        Passed,
        Failed,
        Cancelled,
        Error,
        NoDevice,
        DriverError,
    }

    public class ProgressUpdate
    {
        public int OverallProgress { get; set; }
        public int Progress { get; set; }
        public Timestamp StartTime { get; set; }
        public Duration Duration { get; set; }
        public ResultType Result { get; set; }
        public string ResultKey { get; set; }
        public string TestName { get; set; }
        public string TestKey { get; set; }
        public string DeviceId { get; set; }
        public string StatusCode { get; set; }
        public string REKey { get; set; }
        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
    }

    public class CommodityDataCommonFormat
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

        public Guid DatatypeGuid { get; init; }
        public string InstanceId { get; init; }
        public bool IsTestable { get; init; }
        public string Data { get; init; }

        public static CommodityDataCommonFormat GetCommonType<T>(Metadata.Metadata metadata, T data, string instanceId, bool isTestable)
        {
            return new CommodityDataCommonFormat
            {
                DatatypeGuid = metadata.GetDatatypeGuid(),
                InstanceId = instanceId,
                IsTestable = isTestable,
                Data = JsonSerializer.Serialize(data, JsonOptions),
            };
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.WindowsPlatform
{
    public static class WindowsNativeConstants
    {
        public static readonly Guid GUID_DEVCLASS_MONITOR = new("4d36e96e-e325-11ce-bfc1-08002be10318");
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseDiagnosticPlugin
    {
        protected IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new ConsoleDtpLog(logId);
        }

        public virtual List<string> GetItemIds(Guid diagnosticId) => new();

        public virtual List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken) => new();

        /// <summary>
        ///     How the client starts a diagnostic: the plug-in's [DiagnosticMethod] that takes these arguments.
        /// </summary>
        public async Task<object> RunDiagnosticAsync(List<string> itemIds, object arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            var method = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.GetCustomAttribute<DiagnosticMethodAttribute>() != null &&
                            m.GetParameters().Any(p => p.ParameterType == arguments.GetType()));
            var task = (Task)method.Invoke(this, new object[] { itemIds, arguments, progress, cancellationToken });
            await task;
            return task.GetType().GetProperty("Result").GetValue(task);
        }

        protected List<(string ItemId, bool Present, bool DriverError)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds, IProgress<ProgressUpdate> progress,
            string testName, string testKey, int overallProgress, Guid deviceClass)
        {
            var devices = StandInMachine.Find(StandInMachine.Current.Devices, deviceClass.ToString("B")) ?? new();
            return itemIds.Select(id => (id, devices.ContainsKey(id), devices.TryGetValue(id, out var problem) && problem != 0)).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int overallProgress)
        {
            SendCompletedProgressUpdate(progress, testName, testKey, deviceId, overallProgress, ResultType.NoDevice);
        }

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string deviceId)
        {
            SendCompletedProgressUpdate(progress, testName, testKey, deviceId, overallProgress, ResultType.DriverError);
        }

        protected string GetMappedResultKey(ResultType resultType) => resultType.ToString();

        protected ResultType GetMappedResultType(string testStatus)
        {
            return new[] { ResultType.Passed, ResultType.Failed, ResultType.Cancelled }
                .FirstOrDefault(type => string.Equals(type.ToString(), testStatus, StringComparison.OrdinalIgnoreCase), ResultType.Error);
        }

        protected (string ResultString, bool Result) EvaluateOverallResult(List<string> resultKeys)
        {
            var otherKey = resultKeys.FirstOrDefault(key => key != GetMappedResultKey(ResultType.Passed));
            return otherKey == null ? (GetMappedResultKey(ResultType.Passed), true) : (otherKey, false);
        }

        private void SendCompletedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int overallProgress, ResultType result)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                Progress = 100,
                Result = result,
                ResultKey = GetMappedResultKey(result),
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                IsDiagnosticCompleted = true,
            });
        }
    }
}

namespace Torritix.TechHub.Metadata
{
    public class Metadata
    {
        public string DatatypeId { get; init; }
    }
}

namespace Torritix.TechHub.Metadata.Extensions
{
    public static class MetadataExtensions
    {
        public static Guid GetDatatypeGuid(this Metadata metadata) => Guid.Parse(metadata.DatatypeId);
    }
}

namespace Torritix.TechHub.Diagnostics.Metadata
{
    public static class DisplayDiagnosticInfo
    {
        public static readonly Guid Guid = new("5f0c7a2e-4b1d-4e8a-9c3f-1d2e6b7a8c90");
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.TechHub.Diagnostics.Metadata.Models
{
    public enum DisplayDiagnosticType
    {
        Unspecified,
        Interactive,
    }

    public class SubTestParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SubTestInfo
    {
        public string Key { get; set; }
        public List<SubTestParameter> Parameters { get; set; }
    }

    public class DisplayDiagnosticArguments
    {
        public DisplayDiagnosticType DiagnosticType { get; set; }
        public List<SubTestInfo> SubTests { get; set; }
        public uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        public DisplayDiagnosticType GetDiagnosticType() => DiagnosticType;
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; }
    }

    public class DisplayDiagnosticResult
    {
        public Metadata.Metadata Metadata { get; } = new() { DatatypeId = "8b3e5d14-2c6f-4a97-b0e1-7f4d9a26c5b3" };
        public DisplayDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; }
    }

    public class DiagnosticsDatatypeItem<T>
    {
        public DiagnosticsDatatypeItem(T item, string itemId, DateTimeOffset time)
        {
            Item = item;
            ItemId = itemId;
            Time = time;
        }

        public T Item { get; }
        public string ItemId { get; }
        public DateTimeOffset Time { get; }
    }
}
