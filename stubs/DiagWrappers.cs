// Stand-ins for the native diagnostics wrappers (display and video port) and their helper base: they answer
// from the stand-in machine's DiagWrappers and VideoPorts tables instead of the native libraries.
using Torritix.Client.Framework.Common;
using Torritix.Common.DiagWrapper.Helper;

namespace Torritix.Common.DiagWrapper.Helper
{
    public interface IDiagWrapperHelper
    {
        List<string> GetValidItemIds();
        void SetCancelFlag(bool cancel);
    }

    public interface IDiagWrapper
    {
        bool CancelFlag { get; set; }
        List<string> GetValidItemIds();
    }

    public abstract class BaseDiagWrapperHelper<T> : IDiagWrapperHelper where T : IDiagWrapper, new()
    {
        private readonly T _wrapper = new();

        public List<string> GetValidItemIds() => _wrapper.GetValidItemIds();

        public void SetCancelFlag(bool cancel) => _wrapper.CancelFlag = cancel;
    }
}

namespace DisplayDiagnosticPlugin
{
    public class DisplayDiagWrapper : IDiagWrapper
    {
        public bool CancelFlag { get; set; }

        public List<string> GetValidItemIds() => StandInMachine.Find(StandInMachine.Current.DiagWrappers, "Display") ?? new();
    }
}

namespace VideoPortDiag
{
    public class VideoPortDiagWrapper
    {
        public string GetPortInformationForTelemetry(string hardwareId) => StandInMachine.Find(StandInMachine.Current.VideoPorts, hardwareId);
    }
}

namespace DiagWrapperCallbackData
{
    public enum COMMODITY_TYPE
    {
        DISPLAY,
    }

    public class DIAGNOSTIC_INFO
    {
        public DIAGNOSTIC_INFO(string name, string diagId, int iterations, string reKey, bool isInteract, string diagTestKey)
        {
            IsInteractive = isInteract;
            DiagTestKey = diagTestKey;
        }

        public bool IsInteractive { get; }
        public string DiagTestKey { get; }
    }
}
