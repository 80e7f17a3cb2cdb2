/*
 * Report database contexts working on CommServe.Current. CVCloudDBContext applies pending
 * collected results to commcell health and counts health statuses over the commcells a user can
 * see. CommServeRESTApiDBContext reports the CommServe's own client id and names. CVCloudDBContext
 * keeps the service provider it was built with and resolves ICommServeRESTApiDBContext from it
 * when needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommServeHost;
using DM2WebDB.WebReports;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services
{
    public class HealthStatusCounts
    {
        /// <summary>
        /// Holds a commcell's healthStatus string as stored, null included.
        /// </summary>
        public string Status { get; set; }
        public int Count { get; set; }
    }

    public interface ICVReportsCVCloudDbContext
    {
        int ProcessCollectedResults();
        List<HealthStatusCounts> GetCommcellHealthStatusCount(int userId, int csUniqueId, int groupId);
    }

    public interface ICommServeRESTApiDBContext
    {
        void GetDestinationClientID(ref int clientId, bool remote);
        void GetCSName(ref string name, ref string csname);
    }

    public class CVCloudDBContext : ICVReportsCVCloudDbContext
    {
        private readonly IServiceProvider provider;

        public CVCloudDBContext(IServiceProvider provider)
        {
            this.provider = provider;
        }

        public bool IsMetricsReportingServer()
        {
            int clientId = 0;
            // The id comes back through ref as CommServe.Current.commServClientId.
            provider.GetRequiredService<ICommServeRESTApiDBContext>().GetDestinationClientID(ref clientId, false);
            return new dmReportHandler().isMetricInstalled(clientId);
        }

        // Applies the health status of each pending collected result to its commcell.
        public int ProcessCollectedResults()
        {
            var pending = CommServe.Current.pendingCollectedResults;
            foreach (var result in pending)
            {
                // A result whose csGUID matches no commcell is dropped but still counted. With two
                // results for one GUID, the later one wins.
                var commcell = CommServe.Current.commcells.Find(c => c.csGUID == result.csGUID);
                if (commcell != null)
                    commcell.healthStatus = result.healthStatus;
            }
            // The count is taken before Clear, which empties the shared list, so a second call
            // processes nothing and returns 0.
            int count = pending.Count;
            pending.Clear();
            Logger.Write(Severity.Info, $"Processed {count} collected results.");
            return count;
        }

        public List<HealthStatusCounts> GetCommcellHealthStatusCount(int userId, int csUniqueId, int groupId)
        {
            // A csUniqueId or groupId of 0 means no filter on that field. For example, (5, 0, 2)
            // counts user 5's commcells in group 2 whatever their uniqueId. The result has one
            // entry per distinct status, and statuses with no commcells do not appear.
            return new dmReportHandler().GetUserCommCells(userId)
                .Where(c => (csUniqueId == 0 || c.uniqueId == csUniqueId) && (groupId == 0 || c.groupIds.Contains(groupId)))
                .GroupBy(c => c.healthStatus)
                .Select(g => new HealthStatusCounts { Status = g.Key, Count = g.Count() })
                .ToList();
        }
    }

    public class CommServeRESTApiDBContext : ICommServeRESTApiDBContext
    {
        public void GetDestinationClientID(ref int clientId, bool remote)
        {
            clientId = CommServe.Current.commServClientId;
        }

        public void GetCSName(ref string name, ref string csname)
        {
            // Both names are null when no client has the CommServe's client id.
            var client = CommServe.Current.clients.Find(c => c.clientId == CommServe.Current.commServClientId);
            name = client?.clientName;
            csname = client?.hostName;
        }
    }
}
