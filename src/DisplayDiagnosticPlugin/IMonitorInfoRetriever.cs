/*
 * Declares a single synchronous, cancellable call that returns collected data as a list of
 * common-format records.
 */
using System.Collections.Generic;
using System.Threading;
using DiagWrapperCallbackData;
using Torritix.TechHub.Common;



namespace Torritix.TechHub.Plugins
{
    public interface IMonitorInfoRetriever
    {
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
