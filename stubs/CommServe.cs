// Stand-in for the CommServe host (the server that commands the other machines) and its database:
// one in-memory object loaded from commserve.json. It keeps the global parameters and the rows that
// the web server reads, acknowledges the messages sent to it, starts workflows, and, as a licence
// server, refuses every licence key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CVGuiMsg;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorkflowMsg;

namespace CommServeHost
{
    public class CommServe
    {
        public static CommServe Current;

        public int commServClientId;
        public int reportSearchClientId;
        public int lastJobId;
        public Dictionary<string, string> globalParams;
        public List<User> users;
        public List<Client> clients;
        public List<CommCell> commcells;
        public List<CommCellGroup> commcellGroups;
        public List<CollectedResult> pendingCollectedResults;
        public List<CVReportSearchMsg> dataSources;
        public List<JObject> documents;
        public List<Permission> permissions;
        public List<string> auditTrail = new List<string>();

        public static CommServe Load(string path)
        {
            return JsonConvert.DeserializeObject<CommServe>(File.ReadAllText(path));
        }

        public string GetGlobalParam(string name, string caller)
        {
            return globalParams.TryGetValue(name, out string value) ? value : string.Empty;
        }

        public (int, object) HandleMessage(object message, bool noWait, int userId, int localeId, string caller)
        {
            if (message is StartWorkflow workflow)
            {
                int jobId = Interlocked.Increment(ref lastJobId);
                Console.WriteLine($"Workflow [{workflow.workflow.workflowName}] started as job {jobId} for user {userId}");
                return (0, new StartWorkflowResponse { jobId = jobId });
            }

            string userName = users.Find(u => u.userId == userId)?.userName;
            return (0, new GenericResp
            {
                errorCode = message == null ? 1 : 0,
                errorMessage = $"{message?.GetType().Name} handled for user {userName} ({userId}) by {caller}, locale {localeId}",
                errorMessageFieldSpecified = true
            });
        }

        public GenericResp RefuseLicenseKey()
        {
            return new GenericResp { errorCode = 1, errorMessage = "Licence key refused", errorMessageFieldSpecified = true };
        }
    }

    public class User
    {
        public int userId;
        public string userName;
        public string password;
        public string authToken;
        public bool admin;
    }

    public class Client
    {
        public int clientId;
        public string clientName;
        public string hostName;
        public string webServerURL;
        public bool metricsInstalled;
    }

    public class CommCell
    {
        public string csGUID;
        public int uniqueId;
        public string companyName;
        public string healthStatus;
        public List<int> groupIds;
        public List<int> userIds;
    }

    public class CommCellGroup
    {
        public int groupId;
        public string groupName;
        public int groupType;
    }

    public class CollectedResult
    {
        public string csGUID;
        public string healthStatus;
    }

    public class Permission
    {
        public int userId;
        public int permissionId;
        public int entityId;
    }
}
