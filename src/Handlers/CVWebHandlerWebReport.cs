/*
 * Handles web-report calls. Most methods pass their request message to
 * CommServe.Current.HandleMessage through Forward and return its answer. The user and locale come
 * either from the caller or from the current request's WebSessionInfo. The other methods answer
 * from the CommServe's lists directly: admin checks through CVWebHandlerCommServe, permission and
 * client lookups, and the report search client id, which SetSearchServerInfo writes and
 * GetReportAnalyticClient and GetAnalyticWebServerURL read. Answers that go back as XML text pass
 * through XMLEncoder.encode.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using AppMsg;
using CommServeHost;
using CvEntitiesMsg;
using CVGuiMsg;
using DM2WebDB.WebReports;
using WebReportMsg;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Handlers.Report
{
    public class CVWebHandlerWebReport
    {
        /// <summary>
        /// This value goes into surveycapability for a CommCell admin; other users keep the default
        /// 0.
        /// </summary>
        private const int FULL_SURVEY_CAPABILITY = 1;

        /// <summary>
        /// Resolved on each access from the current HTTP context, so it can only be read while a
        /// request is being served.
        /// </summary>
        private static WebSessionInfo Session => WebSessionInfo.Current;

        // Sends the message to the CommServe for the user and returns its answer.
        private static object Forward(object message, int userId, int? localeId = null, [CallerMemberName] string caller = "")
        {
            // HandleMessage returns a pair, and only the answer (Item2) is passed on. A null
            // localeId falls back to the session locale. CallerMemberName fills caller with the
            // public method's name, such as "SLAReport", which HandleMessage receives.
            return CommServe.Current.HandleMessage(message, false, userId, localeId ?? Session.LocaleId, caller).Item2;
        }

        public object CommCellGroupOperation(CommCellGroupOperationReq req) => Forward(req, Session.UserId);

        /// <summary>
        /// The answer is cast with as, so an answer that does not derive from ProcessingInfoBase
        /// comes back as null rather than throwing.
        /// </summary>
        public ProcessingInfoBase CommCellSecurityOperation(CommCellSecurityReq req) => Forward(req, Session.UserId) as ProcessingInfoBase;

        public object RegFrgnCell(EVGuiMsg.CN2CellRegReq req) => Forward(req, Session.UserId);

        public object UnregisterCommcell(EVGuiMsg.CN2RemoveCellRegReq req) => Forward(req, Session.UserId);

        /// <summary>
        /// The user id comes from the caller rather than the session, so the message is handled for
        /// whichever user is passed.
        /// </summary>
        public object HandleWebReportRequest(object req, int userId) => Forward(req, userId);

        public object WebReportsAssociateCloudUserCapability(CloudUserCapabilityOperationReq req, int userId, int localeId) => Forward(req, userId, localeId);

        public object WebReportsCheckCloudUserCapability(CheckCloudUserCapabilityReq req) => Forward(req, Session.UserId);

        public object CloudSurveyConfig(CloudSurveyConfigReq req, int userId) => Forward(req, userId);

        public object FileArchiver(FileArchiverPredictionClientReportReq req, int userId, int localeId) => Forward(req, userId, localeId);

        public object FileArchiverFLA(FileArchiverPredictionFLAReportReq req, int userId, int localeId) => Forward(req, userId, localeId);

        public object GetTilesInfoFromCommServer(GetTilesReq req, int userId, int localeId) => Forward(req, userId, localeId);

        public object WebReportsProfileEmailReq(ApiMsg.GetProfileNotifierEmailReq req, int userId, int localeId) => Forward(req, userId, localeId);

        /// <summary>
        /// localeString is a culture name such as "de-DE", turned into its LCID (1031) in place of
        /// the session locale. A name GetCultureInfo does not know makes it throw
        /// CultureNotFoundException.
        /// </summary>
        public object WebReportsTagOperation(TagViewEditReq req, string localeString) => Forward(req, Session.UserId, CultureInfo.GetCultureInfo(localeString).LCID);

        public object GetExcludeReport(GetExcludeReportInfoReq req, int userId, int localeId) => Forward(req, userId, localeId);

        public object SetExcludeFromSLA(SetSLAPropertyReq req) => Forward(req, Session.UserId);

        public object GetExcludeFromSLA(GetSLAPropertyReq req) => Forward(req, Session.UserId);

        /// <summary>
        /// The message is a UserEntity carrying only the user id, and it is sent for that same
        /// user.
        /// </summary>
        public object GetProxyClientsAssociation(int userId) => Forward(new UserEntity { userId = userId }, userId);

        public object CheckClientReadiness(CheckClientReadinessReq req) => Forward(req, Session.UserId);

        public object CSConfig(ReportsCSConfigReq req, int userId) => Forward(req, userId);

        public object CommCellGrowthRequest(WebReportMsg.CommCellGrowthRequest req, int userId) => Forward(req, userId);

        public object SLAReport(SLAReportReq req, int userId) => Forward(req, userId);

        public object GetCommcellProfileTaskReq(GetCommcellProfileReq req) => Forward(req, Session.UserId);

        public object ReportConfigRequest(ReportConfigReq req, int userId) => Forward(req, userId);

        public object SetExcludeReport(SetExcludeReportInfoReq req, int userId, int localeId) => Forward(req, userId, localeId);

        public object UpdateStoreItemCache(StoreItemResp req, int userId) => Forward(req, userId);

        public object JobSummaryReport(JobReportReq req) => Forward(req, Session.UserId);

        public object GetSKUQuantityInfo(GetCommCellSKUsReq req) => Forward(req, Session.UserId);

        public object GetCommCellSiteInfo(GetCommCellSiteReq req) => Forward(req, Session.UserId);

        public object UserPreferences_MSG(CommonMsg.UserPreferencesReq req) => Forward(req, Session.UserId);

        public object CustomerUserOrGroupInfoReq(GetCustomerUserGroupsInfoReq req) => Forward(req, Session.UserId);

        /// <summary>
        /// The GUID travels inside a CommCellEntity. The answer is serialized to XML text, and a
        /// null answer becomes an empty string.
        /// </summary>
        public string GetCustomerLicenseUsage(string ccguid) => XMLEncoder.encode(Forward(new CommCellEntity { csGUID = ccguid }, Session.UserId));

        public string GetMetallicLicenseKey(string ccguid)
        {
            Logger.Write(Severity.Info, $"Licence key asked for CommCell [{ccguid}]");
            return XMLEncoder.encode(CommServe.Current.RefuseLicenseKey());
        }

        // A CommCell admin has full survey capability; any other user none, and sees his own commcells.
        public CloudMetricsUserResp CloudSurveyUser(CloudMetricsUserReq req, int userId)
        {
            var resp = new CloudMetricsUserResp();
            if (new CVWebHandlerCommServe().IsUserCommCellAdmin(userId, Session.LocaleId))
            {
                resp.surveycapability = FULL_SURVEY_CAPABILITY;
            }
            else
            {
                // For a non-admin, GetUserCommCells keeps the commcells whose userIds contain the
                // user. Only csGUID is copied into each new entry, and surveycapability stays 0.
                resp.commcells = new dmReportHandler().GetUserCommCells(userId).Select(c => new CommCellEntity { csGUID = c.csGUID }).ToList();
            }
            return resp;
        }

        /// <summary>
        /// True only when a client with that id exists and has metricsInstalled set.
        /// </summary>
        public bool IsMetricInstalled(int clientId) => new dmReportHandler().isMetricInstalled(clientId);

        public CVReportSearchMsgList ReportSearchDataSourceInfo(bool forServerChange)
        {
            // ToList gives the response a new list, though its entries are the same objects as in
            // CommServe.Current.dataSources.
            return new CVReportSearchMsgList { dataSourceList = CommServe.Current.dataSources.ToList() };
        }

        // 1 when the user holds the permission on the entity; a CommCell admin holds them all.
        public int CheckEntityPermission(int userId, int permissionId, int entityId)
        {
            // An admin short-circuits the lookup. Otherwise all three ids must match one row: user
            // 5 asking for permission 3 on entity 7 needs a row (5, 3, 7).
            bool allowed = new CVWebHandlerCommServe().IsUserCommCellAdmin(userId, Session.LocaleId)
                || CommServe.Current.permissions.Exists(p => p.userId == userId && p.permissionId == permissionId && p.entityId == entityId);
            return allowed ? 1 : 0;
        }

        /// <summary>
        /// Returns the id held in CommServe.Current.reportSearchClientId, which SetSearchServerInfo
        /// overwrites.
        /// </summary>
        public int GetReportAnalyticClient() => CommServe.Current.reportSearchClientId;

        /// <summary>
        /// Null when no client has that id.
        /// </summary>
        public string GetClientName(int clientId) => CommServe.Current.clients.Find(c => c.clientId == clientId)?.clientName;

        public void GetAnalyticWebServerURL(ref string url)
        {
            // url becomes null when no client has the report search client's id, for example while
            // that id is 0 and no client uses 0.
            url = CommServe.Current.clients.Find(c => c.clientId == GetReportAnalyticClient())?.webServerURL;
        }

        public void GetAdminCredentials(ref string userName, ref string password)
        {
            var admin = CommServe.Current.users.Find(u => u.admin && u.password != null);
            userName = admin?.userName;
            password = admin?.password;
        }

        public SetSearchServerInfoResp SetSearchServerInfo(SetSearchServerInfoReq req, int userId, int localeId)
        {
            // The id is stored on the shared CommServe object, so every later request sees it. A
            // null req.client throws NullReferenceException here.
            CommServe.Current.reportSearchClientId = req.client.clientId;
            // The name is looked up after the store, so an id with no matching client is logged as
            // "none".
            string message = $"Report search server set to [{GetClientName(req.client.clientId) ?? "none"}] by user {userId}";
            Logger.Write(Severity.Info, message);
            // Reports errorCode 0 and echoes the log message back as errorMessage.
            return new SetSearchServerInfoResp { errorCode = 0, errorMessage = message };
        }
    }
}
