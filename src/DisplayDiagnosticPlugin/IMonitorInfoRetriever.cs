using System.Collections.Generic;
using System.Threading;
using DiagWrapperCallbackData;
using VideoPortDiagnosticWrapper;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Common;
using Helper;



namespace Torritix.TechHub.Plugins
{
    public interface IMonitorInfoRetriever
    {
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
