using System;
using System.Collections.Generic;
using System.Linq;
using CommServeHost;
using GALLANIX.WebServer;
using GALLANIX.WebServer.Handlers;

namespace DM2WebDB.WebReports
{
    // Reads and writes the report tables of the CommServe database.
    public class dmReportHandler
    {
        private readonly CommServe commServe = CommServe.Current;

        // operationType 1 associates the commcells of the company named groupName with that group,
        // creating it; any other operation removes the group and its associations.
        public void SyncCommCellGroupAssociation(string groupName, int operationType, int groupType)
        {
            var group = commServe.commcellGroups.Find(g => g.groupName == groupName && g.groupType == groupType);
            if (operationType == 1)
            {
                if (group == null)
                {
                    group = new CommCellGroup { groupId = commServe.commcellGroups.Select(g => g.groupId).DefaultIfEmpty().Max() + 1, groupName = groupName, groupType = groupType };
                    commServe.commcellGroups.Add(group);
                }
                foreach (var commcell in commServe.commcells.Where(c => c.companyName == groupName && !c.groupIds.Contains(group.groupId)))
                {
                    commcell.groupIds.Add(group.groupId);
                }
            }
            else if (group != null)
            {
                commServe.commcellGroups.Remove(group);
                commServe.commcells.ForEach(c => c.groupIds.Remove(group.groupId));
            }
            Logger.Write(Severity.Notice, $"Commcell group [{groupName}] synced, operation {operationType}.");
        }

        // clientId 0 is the CommServe's own client.
        public bool isMetricInstalled(int clientId)
        {
            if (clientId == 0)
                clientId = commServe.commServClientId;
            return commServe.clients.Exists(c => c.clientId == clientId && c.metricsInstalled);
        }

        public int getUserToExecuteCompanySubGroupingWorkflow()
        {
            string userName = commServe.GetGlobalParam("CompanySubGroupingWorkflowUser", "getUserToExecuteCompanySubGroupingWorkflow");
            return commServe.users.Find(u => u.userName == userName)?.userId ?? 0;
        }

        // The commcells a user may see: all of them for a CommCell admin.
        public List<CommCell> GetUserCommCells(int userId)
        {
            if (new CVWebHandlerCommServe().IsUserCommCellAdmin(userId, 0))
                return commServe.commcells;
            return commServe.commcells.FindAll(c => c.userIds.Contains(userId));
        }
    }
}
