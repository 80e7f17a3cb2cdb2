/*
 * Exposes web report, CommCell, licensing and report-search operations as HTTP endpoints. The
 * constructor reads the logged-in user ID, name and locale from the session once, and the actions
 * pass them on to the handlers. Most actions create a fresh CVWebHandlerWebReport for each call
 * and return its result through Ok unchanged. A few actions do their own work. ReportSearchRequest
 * merges two federated searches and renames result fields through FormatResponse. The two license
 * actions can forward to a remote server through SendHTTPRequest. SetSearchServer audits a change
 * of analytics server and deletes the old data sources before saving. Exceptions caught here are
 * logged and reported as error codes inside a successful HTTP response body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.pelvevel.biz.sea;
using DM2ContentIndexingMsg;
using DM2WebDB.WebReports;
using AppMgrCppSharp;
using AppMsg;
using ApiMsg;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.Report;
using GALLANIX.WebServer.Services;
using CvEntitiesMsg;
using CVGuiMsg;
using EvExternalCppSharp;
using Microsoft.Extensions.DependencyInjection;
using WebReportMsg;
using WorkflowMsg;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Controllers
{

    /// <summary>
    /// Every action runs with the identity captured when this controller instance is built, so a
    /// value read in the constructor is used by every action that needs an acting user or locale.
    /// </summary>
    public class ReportsController : CVControllerBase
    {
        /// <summary>
        /// Set through the ref argument of GetLoggedInUserInfo in the constructor and otherwise
        /// left at 0. ProcessCollectedResults compares it with PUBLIC_SHARING_USER_ID, and most
        /// handler calls receive it as the acting user.
        /// </summary>
        int LoggedInUserId = 0;
        /// <summary>
        /// Set alongside LoggedInUserId. In this class it is read only by the trace log in
        /// CloudCompanyOperation.
        /// </summary>
        string LoggedInUsername = null;
        /// <summary>
        /// Copied from the session locale in the constructor and passed to handlers that format
        /// messages or results per locale.
        /// </summary>
        int CurrentLocaleId = 0;
        /// <summary>
        /// Kept so actions can resolve ICVReportsCVCloudDbContext and ICommServeRESTApiDBContext on
        /// demand, and so IsMetricsAccessible can build a CVCloudDBContext from it.
        /// </summary>
        private readonly IServiceProvider provider;

        // -20 is User ID for HTTP calls through public sharing URL.
        private readonly int PUBLIC_SHARING_USER_ID = -20;

        /// <summary>
        /// Runs before any action. The session must already hold the logged-in user, because the
        /// three identity fields are filled here and never refreshed.
        /// </summary>
        public ReportsController(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            this.provider = serviceProvider;
            // The GUID is only a ref slot that GetLoggedInUserInfo requires. Its value is not
            // stored anywhere afterwards.
            Guid sso = new Guid();

            // Writes the user ID and user name directly into the instance fields through ref, so
            // no separate assignment follows.
            base.WebSessionInfo.GetLoggedInUserInfo(ref sso,
                ref LoggedInUserId,
                ref LoggedInUsername);

            // The locale is read here rather than per action, so all actions on this instance use
            // the same locale.
            this.CurrentLocaleId = base.WebSessionInfo.LocaleId;
        }

        /// <summary>
        /// Reads the group name, operation type and group type from the query string and asks
        /// dmReportHandler to sync the CommCell group association. Failures are reported through
        /// GenericResp and not through the HTTP status.
        /// </summary>
        [HttpGet("SyncCommcellGroupAssociation")]
        public IActionResult SyncCommcellGroupAssociation()
        {
            // Success is errorCode 0 with an empty message. This object is returned unchanged when
            // the sync call does not throw.
            AppMsg.GenericResp response = new AppMsg.GenericResp();
            response.errorCode = 0;
            response.errorMessage = string.Empty;
            try
            {
                DM2WebDB.WebReports.dmReportHandler reportClient = new DM2WebDB.WebReports.dmReportHandler();
                Logger.Write(Severity.Notice, "Starting commcell group sync.");

                // All three parameters are read inside the try block, so a conversion failure is
                // reported through the catch in the same way as a sync failure.
                string groupName = GetConvertParameter<string>("groupName", "SyncCommcellGroupAssociation");
                int operation = GetConvertParameter<int>("operationType", "SyncCommcellGroupAssociation");
                // Unlike the other two parameters, groupType is read through the overload that
                // also takes the value 1.
                int groupType = GetConvertParameter<int>("groupType", 1, "SyncCommcellGroupAssociation");
                reportClient.SyncCommCellGroupAssociation(groupName, operation, groupType);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                // A fresh response replaces the success object, so the caller sees only errorCode
                // 1 and the exception text.
                response = new AppMsg.GenericResp();
                response.errorCode = 1;
                response.errorMessage = ex.Message;
            }

            // The HTTP status is 200 on both paths, so callers must inspect errorCode.
            return Ok(response);
        }

        [HttpPost("CommCellGroupOperation")]
        public IActionResult CommCellGroupOperation([FromBody] WebReportMsg.CommCellGroupOperationReq ccgReqObj)
        {
            // A new handler is built per call. The body is passed through with no null check here
            // and no user ID.
            CVWebHandlerWebReport handler = new CVWebHandlerWebReport();
            return Ok(handler.CommCellGroupOperation(ccgReqObj));
        }

        /// <summary>
        /// Rejects a missing body before calling the handler. On success it returns the handler's
        /// own response object, and on any failure it returns a GenericResp, so the response body
        /// can have either shape.
        /// </summary>
        [HttpPost("CommCellSecurityOperation")]
        public IActionResult CommCellSecurityOperation_MSG([FromBody][AllowNull] WebReportMsg.CommCellSecurityReq req)
        {
            AppMsg.GenericResp resp = new AppMsg.GenericResp();
            ProcessingInfoBase commservResponse = null;
            try
            {
                // The AllowNull attribute lets a null body reach this check. The thrown exception
                // then becomes the errorCode 1 response below.
                if (req == null)
                {
                    throw new System.Exception("Incorrect CommCell parameter");
                }

                CVWebHandlerWebReport handler = new CVWebHandlerWebReport();
                commservResponse = handler.CommCellSecurityOperation(req);
            }
            catch (System.Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                resp.errorCode = 1;
                resp.errorMessage = ex.Message;
                // Returns early from inside the catch, so commservResponse, which is still null,
                // is never returned.
                return Ok(resp);
            }

            return Ok(commservResponse);
        }

        /// <summary>
        /// The route name and the method name match here, but the next action's route,
        /// UnRegisterCommCell, differs from its method name.
        /// </summary>
        [HttpPost("RegFrgnCell")]
        public IActionResult RegFrgnCell([FromBody]EVGuiMsg.CN2CellRegReq request)
        {
            CVWebHandlerWebReport wreport = new CVWebHandlerWebReport();
            return Ok(wreport.RegFrgnCell(request));
        }

        [HttpPost("UnRegisterCommCell")]
        public IActionResult UnRegFrgnCell([FromBody]EVGuiMsg.CN2RemoveCellRegReq request)
        {
            // The request goes to UnregisterCommcell on the handler and is not checked here.
            CVWebHandlerWebReport wreport = new CVWebHandlerWebReport();
            return Ok(wreport.UnregisterCommcell(request));
        }

        [HttpPost("AuditTrailReport")]
        public IActionResult AuditTrailReport([FromBody]WebReportMsg.AuditTrailReportReq req)
        {
            // HandleWebReportRequest is the shared entry point that several actions in this class
            // use. It takes the typed request plus the acting user ID.
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.HandleWebReportRequest(req, LoggedInUserId));
        }

        [HttpPost("AssociateCloudUserCapability")]
        public IActionResult WebReportsAssociateCloudUserCapability([FromBody]WebReportMsg.CloudUserCapabilityOperationReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // This capability call is one of the few that also receives the locale.
            return Ok(handler.WebReportsAssociateCloudUserCapability(req, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("CheckCloudUserCapability")]
        public IActionResult WebReportsCheckCloudUserCapability([FromBody]WebReportMsg.CheckCloudUserCapabilityReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // No user ID is passed, so the handler decides from the request body alone.
            return Ok(handler.WebReportsCheckCloudUserCapability(req));
        }

        [HttpPost("CloudSurveyConfig")]
        public IActionResult CloudSurveyConfig([FromBody]WebReportMsg.CloudSurveyConfigReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.CloudSurveyConfig(req, LoggedInUserId));
        }

        [HttpPost("CloudSurveyUser")]
        public IActionResult CloudSurveyUser([FromBody]WebReportMsg.CloudMetricsUserReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // GetCSList builds this same request type internally to find the CommCells visible to
            // a metrics user.
            return Ok(handler.CloudSurveyUser(req, LoggedInUserId));
        }

        [HttpPost("CommServTree")]
        public IActionResult CommServTree([FromBody]WebReportMsg.CommServTreeReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.HandleWebReportRequest(req, LoggedInUserId));
        }

        [HttpPost("FileArchiverClientReport")]
        public IActionResult FileArchiver([FromBody]WebReportMsg.FileArchiverPredictionClientReportReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // Same request type as FileArchiverClientVolSummaryReport below, but this action calls
            // a dedicated handler method that also receives the locale.
            return Ok(handler.FileArchiver(req, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("FileArchiverClientVolSummaryReport")]
        public IActionResult FileArchiverClientVolSummaryReport([FromBody]WebReportMsg.FileArchiverPredictionClientReportReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // Accepts the client report request type yet goes through the generic
            // HandleWebReportRequest path.
            return Ok(handler.HandleWebReportRequest(req, LoggedInUserId));
        }

        [HttpPost("FileArchiverClientVolFLAReport")]
        public IActionResult FileArchiverClientVolFLAReport([FromBody]WebReportMsg.FileArchiverPredictionFLAReportReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.HandleWebReportRequest(req, LoggedInUserId));
        }

        [HttpPost("FileArchiverFLAReport")]
        public IActionResult FileArchiverFLA([FromBody]WebReportMsg.FileArchiverPredictionFLAReportReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.FileArchiverFLA(req, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("GetTilesReq")]
        public IActionResult GetTilesReq([FromBody]WebReportMsg.GetTilesReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // The tile data comes from the CommServe through the handler, scoped to the acting
            // user and locale.
            return Ok(handler.GetTilesInfoFromCommServer(req, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("ProfileEmailRequest")]
        public IActionResult WebReportsProfileEmailReq([FromBody]ApiMsg.GetProfileNotifierEmailReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.WebReportsProfileEmailReq(req, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("ProfileFeedback")]
        public IActionResult WebReportsProfileFeedback([FromBody]WebReportMsg.ProfileFeedbackReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.HandleWebReportRequest(req, LoggedInUserId));
        }

        [HttpPost("ProfileRequest")]
        public IActionResult WebReportsProfileReq([FromBody]WebReportMsg.ProfileReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.HandleWebReportRequest(req, LoggedInUserId));
        }

        [HttpPost("ReportsTagViewEdit")]
        public IActionResult WebReportsTagOpsReq([FromBody]WebReportMsg.TagViewEditReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // Passes the locale string from the session rather than the numeric CurrentLocaleId.
            return Ok(handler.WebReportsTagOperation(req, base.WebSessionInfo.LocaleString));
        }

        /// <summary>
        /// Returns an IdName whose id encodes the answer: 1 when this server is a metrics reporting
        /// server, 0 when it is not, and 2 when the check threw.
        /// </summary>
        [HttpPost("isMetricsAccessible")]
        public IActionResult IsMetricsAccessible()
        {
            AppMsg.IdName resp = new AppMsg.IdName();
            try
            {
                // The database context is built directly from the stored provider instead of being
                // resolved as a service.
                var webDbContext = new CVCloudDBContext(provider);
                if (webDbContext.IsMetricsReportingServer())
                    resp.id = 1;
                else
                    resp.id = 0;
            }
            catch (System.Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                // id 2 lets callers tell a failed check apart from a plain "no". The name is set
                // to empty only on this path.
                resp.id = 2;
                resp.name = "";
            }
            return Ok(resp);

        }

        /// <summary>
        /// Lets only the public sharing user or a CommCell admin run result processing. The body is
        /// the integer from ProcessCollectedResults, or 0 when access is refused.
        /// </summary>
        [HttpPost("ProcessCollectedResults")]
        public IActionResult ProcessCollectedResults()
        {
            int result = 0;

            // The || short-circuits, so for user -20 the admin lookup is never made.
            if (LoggedInUserId == PUBLIC_SHARING_USER_ID
                || new CVWebHandlerCommServe().IsUserCommCellAdmin(LoggedInUserId, CurrentLocaleId))
            {
                // The DB context is resolved only on the allowed path. A caller without rights
                // never touches the database.
                var reportsCVCloudDBContext = provider.GetService<ICVReportsCVCloudDbContext>();
                result = reportsCVCloudDBContext.ProcessCollectedResults();
            }
            else
            {
                Logger.Write(Severity.Error, $"ProcessCollectedResults ERROR: API can be called by admin/public sharing user user only");
                // A refusal is reported as the value 0, which callers cannot tell apart from a
                // processing result of 0 without reading the log.
                result = 0;
            }

            return Ok(result);
        }

        /// <summary>
        /// Reads CommServUniqueId and GroupId from the query, fetches per-status counts for the
        /// logged-in user, and copies each count into the matching field of CommCellHealthResp.
        /// </summary>
        [HttpGet("CommcellHealthStatus")]
        public IActionResult GetCommcellHealthStatus()
        {
            CVGuiMsg.CommCellHealthResp healthCountsResp = new CVGuiMsg.CommCellHealthResp();
            try
            {
                // Both parameters are read inside the try block, so a bad value returns an empty
                // response rather than an error status.
                int csUniqueId = GetConvertParameter<int>("CommServUniqueId", "GetCommcellHealthStatus");
                int groupId = GetConvertParameter<int>("GroupId", "GetCommcellHealthStatus");

                var reportsCVCloudDBContext = provider.GetService<ICVReportsCVCloudDbContext>();
                Logger.Write(Severity.Info, "GetCommcellHealthStatus INFO: Calling GetCommcellHealthStatusCount with params [" + LoggedInUserId.ToString() + "], [" + csUniqueId.ToString() + "] and [" + groupId.ToString() + "]");
                var statusList = reportsCVCloudDBContext.GetCommcellHealthStatusCount(LoggedInUserId, csUniqueId, groupId);
                // Each status string maps to one count field, for example a row with "3_Warning"
                // and 7 sets healthWarningCount to 7. If the same status appears twice, the later
                // row overwrites the earlier one, and a status that never appears leaves its field
                // at the default.
                foreach (HealthStatusCounts status in statusList)
                {
                    switch (status.Status)
                    {
                        case "1_Good":
                            healthCountsResp.healthGoodCount = status.Count;
                            break;
                        case "2_Info":
                            healthCountsResp.healthInfoCount = status.Count;
                            break;
                        case "3_Warning":
                            healthCountsResp.healthWarningCount = status.Count;
                            break;
                        case "4_Critical":
                            healthCountsResp.healthCriticalCount = status.Count;
                            break;
                        case "0_Unknown":
                            healthCountsResp.healthUnknownCount = status.Count;
                            break;
                        default:
                            // Unknown status strings are logged and skipped, so new status types
                            // do not break the response.
                            Logger.Write(Severity.Info, "GetCommcellHealthStatus INFO: Unhandled Status type :" + status.Status);
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any counts already copied before the exception are kept and returned.
                Logger.Write(Severity.Error, ex);

            }
            return Ok(healthCountsResp);
        }

        [HttpPost("GetExcludeReport")]
        public IActionResult GetExcludeReport([FromBody]WebReportMsg.GetExcludeReportInfoReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.GetExcludeReport(req, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("SetExcludeFromSLA")]
        public IActionResult SetExcludeFromSLA([FromBody]AppMsg.SetSLAPropertyReq request)
        {
            var handler = new CVWebHandlerWebReport();
            // The request goes straight to the handler, with no user or locale.
            return Ok(handler.SetExcludeFromSLA(request));
        }

        [HttpPost("GetSLAConfiguration")]
        public IActionResult GetExcludeFromSLA([FromBody]AppMsg.GetSLAPropertyReq request)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.GetExcludeFromSLA(request));
        }

        [HttpGet("ProxyClientsAssociation")]
        public IActionResult GetProxyClientsAssociation()
        {
            var handler = new CVWebHandlerWebReport();
            // The only input is the session user, so the result depends on who is logged in.
            return Ok(handler.GetProxyClientsAssociation(LoggedInUserId));
        }

        [HttpPost("ArraySnapReport")]
        public IActionResult ArraySnapReport([FromBody]WebReportMsg.ArraySnapReportReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.HandleWebReportRequest(req, LoggedInUserId));
        }

        /// <summary>
        /// Uses the same IdName coding as IsMetricsAccessible: 1 when at least one report search
        /// data source exists, 0 when the list is null or empty, and 2 on an exception.
        /// </summary>
        [HttpGet("isReportSearchConfigured")]
        public IActionResult IsReportSearchConfigured()
        {
            AppMsg.IdName resp = new AppMsg.IdName();
            try
            {
                var report = new CVWebHandlerWebReport();
                // The false argument is passed to ReportSearchDataSourceInfo. SetSearchServer
                // passes true to the same method.
                CVReportSearchMsgList dsList = report.ReportSearchDataSourceInfo(false);
                if (dsList != null)
                {
                    // Both a null list and a zero count give 0, so only a non-empty list counts as
                    // configured.
                    if (dsList.dataSourceList != null && dsList.dataSourceList.Count > 0)
                        resp.id = 1;
                    else
                        resp.id = 0;
                }
                else
                    resp.id = 0;
            }
            catch (System.Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                resp.id = 2;
                resp.name = "";
            }
            return Ok(resp);
        }

        [HttpPost("CheckClientReadiness")]
        public IActionResult CheckClientReadiness([FromBody]AppMsg.CheckClientReadinessReq request)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.CheckClientReadiness(request));
        }

        [HttpPost("CSConfig")]
        public IActionResult CSConfig([FromBody]WebReportMsg.ReportsCSConfigReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // CSConfig and CommServConfig below share one request type and one handler call. The
            // two routes behave the same.
            return Ok(handler.CSConfig(req, LoggedInUserId));
        }

        [HttpPost("CommCellGrowthReport")]
        public IActionResult CommCellGrowthReport([FromBody] WebReportMsg.CommCellGrowthRequest req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.CommCellGrowthRequest(req, LoggedInUserId));
        }

        [HttpPost("CommServConfig")]
        public IActionResult CommServConfig([FromBody]WebReportMsg.ReportsCSConfigReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // Same call as the CSConfig action, exposed under a second route name.
            return Ok(handler.CSConfig(req, LoggedInUserId));
        }

        [HttpPost("SLAReport")]
        public IActionResult SLAReport([FromBody]WebReportMsg.SLAReportReq req)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.SLAReport(req, LoggedInUserId));
        }
        /// <summary>
        /// Returns the customer license usage XML for the ccguid query parameter. When the global
        /// parameter globalLicenseServer is exactly "1", the request is forwarded to the HTTP
        /// server named in the CommservSurveyForward parameter; otherwise the local handler
        /// answers. Any failure leaves an empty string as the result.
        /// </summary>
        [HttpGet("GetCustomerLicenseUsage")]
        public IActionResult GetCustomerLicenseUsage()
        {
            string response = string.Empty;
            string url = string.Empty;
            string xmlResponse = string.Empty;
            // Read before the try block, so a conversion failure here is not caught by this
            // method's catch.
            string ccguid = GetConvertParameter<string>("ccguid", "GetCustomerLicenseUsage");
            try
            {
                string globalLicfeatureEnabled = CommServRef.GetGlobalParam("globalLicenseServer", "GetCustomerLicenseUsage");
                // Only the exact string "1" enables forwarding. Every other value, including an
                // empty one, uses the local handler.
                if (globalLicfeatureEnabled != string.Empty && globalLicfeatureEnabled == "1")
                {
                    // The parameter holds XML, and the URL is read from the httpServerURL
                    // attribute of /EVGui_HttpServerConfig/httpServer.
                    xmlResponse = CommServRef.GetGlobalParam("CommservSurveyForward", "GetCustomerLicenseUsage");
                    Logger.Write(Severity.Info, $"CommservSurveyForward property value in gxglobalparam: {xmlResponse}");
                    if (xmlResponse != string.Empty)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xmlResponse);
                        // If the node or attribute is missing, the resulting exception ends in the
                        // catch and the response stays empty.
                        url = doc.SelectSingleNode("/EVGui_HttpServerConfig/httpServer").Attributes["httpServerURL"].Value;
                    }
                    else
                    {
                        Logger.Write(Severity.Info, $"CommservSurveyForward property Not found in gxglobalparam ");
                    }
                    if (url != string.Empty)
                    {
                        // The ccguid is URL-encoded before it is appended, so a value such as "a
                        // b" is sent as "a+b".
                        url = url + @"/RestServlet/GetCustomerLicenseUsage?ccguid=" + WebUtility.UrlEncode(ccguid);
                        Logger.Write(Severity.Info, $"Forwarding request to url: {url}");
                        using WebResponse wr = SendHTTPRequest(url, "GET", "", 30 * 1000, true);
                        // SendHTTPRequest can return null, for example when a WebException carries
                        // no response. That case only logs here.
                        if (wr != null)
                        {
                            HttpWebResponse httpResp = wr as HttpWebResponse;
                            XmlDocument xmlDoc = new XmlDocument();
                            // With the resolver set to null, loading the forwarded XML does not
                            // fetch external resources it references.
                            xmlDoc.XmlResolver = null;
                            xmlDoc.Load(httpResp.GetResponseStream());
                            // The body is round-tripped through XmlDocument, so a non-XML reply
                            // throws and the response stays empty.
                            response = xmlDoc.OuterXml;
                            Logger.Write(Severity.Info, $"response returned: {response}");
                        }
                        else
                        {
                            Logger.Write(Severity.Error, $"Empty Webresponse returned ");
                        }
                    }
                    else
                    {
                        Logger.Write(Severity.Error, $"httpServerURL is empty ");
                    }
                }
                else
                {
                    var handler = new CVWebHandlerWebReport();
                    response = handler.GetCustomerLicenseUsage(ccguid);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
            }
            // Trimmed before return. On any failed path the result is an empty string with status
            // 200.
            return Ok(response.Trim());
        }

        /// <summary>
        /// Same forwarding logic as GetCustomerLicenseUsage, but the CommCell entity from the body
        /// is XML-encoded and POSTed to the remote MetallicLicenseKey path. The local path uses
        /// only its csGUID.
        /// </summary>
        [HttpPost("MetallicLicenseKey")]
        public IActionResult GetMetallicLicenseKey([FromBody]CvEntitiesMsg.CommCellEntity request)
        {
            string response = string.Empty;
            string url = string.Empty;
            string xmlResponse = string.Empty;
            // The GUID is taken from the body before the try block. The local handler receives
            // only this value, not the whole entity.
            string ccguid = request.csGUID;
            try
            {
                string globalLicfeatureEnabled = CommServRef.GetGlobalParam("globalLicenseServer", "GetMetallicLicenseKey");
                // The exact string "1" is again the only value that turns on forwarding.
                if (globalLicfeatureEnabled != string.Empty && globalLicfeatureEnabled == "1")
                {
                    xmlResponse = CommServRef.GetGlobalParam("CommservSurveyForward", "GetMetallicLicenseKey");
                    Logger.Write(Severity.Info, $"CommservSurveyForward property value in gxglobalparam: {xmlResponse}");
                    if (xmlResponse != string.Empty)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xmlResponse);
                        // A missing node or attribute throws here, and the catch leaves the
                        // response empty.
                        url = doc.SelectSingleNode("/EVGui_HttpServerConfig/httpServer").Attributes["httpServerURL"].Value;
                    }
                    else
                    {
                        Logger.Write(Severity.Info, $"CommservSurveyForward property Not found in gxglobalparam ");
                    }
                    if (url != string.Empty)
                    {
                        // No query string is added. All request data travels in the POST body that
                        // SendHTTPRequest writes.
                        url = url + @"/RestServlet/MetallicLicenseKey";
                        Logger.Write(Severity.Info, $"Forwarding request to url: {url}");
                        using WebResponse wr = SendHTTPRequest(url, "POST", XMLEncoder.encode(request), 30 * 1000, true);
                        if (wr != null)
                        {
                            HttpWebResponse httpResp = wr as HttpWebResponse;
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.XmlResolver = null;
                            xmlDoc.Load(httpResp.GetResponseStream());
                            response = xmlDoc.OuterXml;
                            // Only the length is logged, so the key text itself does not reach the
                            // log.
                            Logger.Write(Severity.Info, $"response returned, length: {response.Length}");
                        }
                        else
                        {
                            Logger.Write(Severity.Error, $"Empty Webresponse returned ");
                        }
                    }
                    else
                    {
                        Logger.Write(Severity.Error, $"httpServerURL is empty ");
                    }
                }
                else
                {
                    var handler = new CVWebHandlerWebReport();
                    response = handler.GetMetallicLicenseKey(ccguid);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
            }
            // Empty on every failure path, trimmed otherwise.
            return Ok(response.Trim());
        }

        [HttpPost("GetCommcellProfileReq")]
        public IActionResult GetCommcellProfileTaskReq([FromBody] WebReportMsg.GetCommcellProfileReq inputMessage)
        {
            // The request goes to the handler with no user context added.
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.GetCommcellProfileTaskReq(inputMessage));
        }

        [HttpPost("ReportConfigRequest")]
        public IActionResult ReportConfigRequest([FromBody]WebReportMsg.ReportConfigReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // The acting user is passed so the handler can apply that user's view of report
            // configuration.
            return Ok(handler.ReportConfigRequest(req, LoggedInUserId));
        }

        /// <summary>
        /// Lists the custom and metric report search data sources as a JSON object keyed by data
        /// source ID. Each value holds the report type, ID, name, table, description and hyperlink.
        /// </summary>
        [HttpGet("ReportSearchConfigList")]
        public IActionResult ReportSearchConfigList()
        {
            AppMsg.GenericResp response = new AppMsg.GenericResp();
            try
            {
                CVReportSearchMsgList dsList = null;
                var report = new CVWebHandlerWebReport();
                // A null list, or a null dataSourceList, throws in the loop below and ends in the
                // catch's error response.
                dsList = report.ReportSearchDataSourceInfo(false);

                Dictionary<int, JObject> dsDict = new Dictionary<int, JObject>();
                // Only entries of the two DATASOURCE types are kept. Federation entries in the
                // same list are skipped.
                for (int i = 0; i < dsList.dataSourceList.Count; i++)
                {
                    CVReportSearchMsg msg = dsList.dataSourceList[i];
                    if (msg.type == CVReportSearchMsgType.REPORT_SEARCH_DATASOURCE_TYPE_CUSTOM || msg.type == CVReportSearchMsgType.REPORT_SEARCH_DATASOURCE_TYPE_METRIC)
                    {
                        JObject json = new JObject();
                        json.Add(new JProperty("ReportType", msg.type));
                        json.Add(new JProperty("ReportId", msg.reportId));
                        json.Add(new JProperty("ReportName", msg.metaData.reportName));
                        json.Add(new JProperty("TableName", msg.metaData.tableName));
                        json.Add(new JProperty("Description", msg.metaData.description));
                        json.Add(new JProperty("HyperLink", msg.metaData.hyperLink));
                        // If several reports share one data source ID, the first one in list order
                        // wins and later ones are dropped.
                        if (!dsDict.ContainsKey(msg.datasourceId))
                        {
                            dsDict.Add(msg.datasourceId, json);
                        }
                    }
                }

                // Integer keys serialize as JSON property names, for example
                // {"12":{"ReportType":...}}. The action returns this string on success.
                string r_response = JsonConvert.SerializeObject(dsDict);
                return Ok(r_response.Trim());
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                response.errorCode = 1;
                // The message is fixed text whatever the exception was, and the body switches to a
                // GenericResp shape.
                response.errorMessage = "Invalid XML request";
            }

            return Ok(response);
        }

        /// <summary>
        /// Runs a search against the custom report federation and, when metrics is installed, the
        /// metric federation. It builds one query string for each, and returns both result sets,
        /// renamed by FormatResponse, as JSON under CustomReport and MetricReport.
        /// </summary>
        [HttpPost("ReportSearchRequest")]
        public IActionResult ReportSearchRequest([FromBody] CVGuiMsg.ReportSearchRequest request)
        {
            CVGuiMsg.ReportSearchResp response = new CVGuiMsg.ReportSearchResp();
            try
            {
                dmReportHandler reportClient = new dmReportHandler();
                // Both queries start with wt=json, and every later parameter is appended with a
                // leading &.
                StringBuilder r_qry = new StringBuilder("wt=json");
                StringBuilder m_qry = new StringBuilder("wt=json");

                // These stay 0 unless a federation entry is found. A value of 0 skips the matching
                // search later.
                int customFederationId = 0;
                int metricFederationId = 0;
                int clientId = 0;
                string r_handlerName = "";
                string m_handlerName = "";
                string r_request_out = string.Empty;

                StringBuilder fq_str = new StringBuilder();
                CVReportSearchMsgList dsList = null;
                var report = new CVWebHandlerWebReport();
                dsList = report.ReportSearchDataSourceInfo(false);
                var commServeDBContext = provider.GetService<ICommServeRESTApiDBContext>();
                // Finds the destination client ID through a ref argument. The ID is only used to
                // ask whether metrics is installed on that client.
                commServeDBContext.GetDestinationClientID(ref clientId, false);
                bool isMetricInstalled = reportClient.isMetricInstalled(clientId);
                // One pass over the data source list picks up both federations and builds the fq
                // filter. If a federation type occurs more than once, the last entry wins.
                for (int i = 0; i < dsList.dataSourceList.Count; i++)
                {
                    CVReportSearchMsg msg = dsList.dataSourceList[i];

                    // The branches are exclusive. A metric federation entry on a server without
                    // metrics falls through to the custom data source test, fails it, and is
                    // ignored.
                    if (msg.type == CVReportSearchMsgType.REPORT_SEARCH_FEDERATION_TYPE_CUSTOM)
                    {
                        customFederationId = msg.federationId;
                        r_handlerName = msg.metaData.handlerName;
                    }
                    else if (msg.type == CVReportSearchMsgType.REPORT_SEARCH_FEDERATION_TYPE_METRIC && isMetricInstalled)
                    {
                        metricFederationId = msg.federationId;
                        m_handlerName = msg.metaData.handlerName;

                    }
                    else if (msg.type == CVReportSearchMsgType.REPORT_SEARCH_DATASOURCE_TYPE_CUSTOM)
                    {
                        // A custom data source joins the filter only when CheckEntityPermission,
                        // called with the fixed value 131 and the report ID, returns exactly 1.
                        int retVal = report.CheckEntityPermission(LoggedInUserId, 131, msg.reportId);
                        if (retVal == 1)
                        {
                            // OR joins allowed sources, so IDs 5 and 9 give data_source:"5" OR
                            // data_source:"9".
                            if (fq_str.Length > 0)
                                fq_str.Append(" OR ");
                            fq_str.Append("data_source:\"");
                            fq_str.Append(msg.datasourceId.ToString());
                            fq_str.Append("\"");
                        }
                    }
                }
                // Without a request body, both queries keep only wt=json plus the fq added below.
                if (request != null)
                {
                    
                    foreach (NameValue nameValue in request.QueryParameters)
                    {
                        // Null entries are skipped. Each remaining name is encoded and appended to
                        // both queries.
                        if (nameValue != null)
                        {
                            r_qry.Append("&");
                            m_qry.Append("&");
                            r_qry.Append(WebUtility.UrlEncode(nameValue.name));
                            m_qry.Append(WebUtility.UrlEncode(nameValue.name));
                            r_qry.Append("=");
                            m_qry.Append("=");
                            // The custom query always receives the value exactly as sent,
                            // URL-encoded.
                            r_qry.Append(WebUtility.UrlEncode(nameValue.value));
                            // The ordinal comparison matches only the exact lowercase name "q".
                            // Only that parameter is rewritten for the metric query.
                            if (string.Compare(nameValue.name, "q") == 0)
                            {
                                StringBuilder metricsQuery = new StringBuilder(nameValue.value);
                                List<CommCellEntity> companyList = null;
                                // The CommCell list is fetched only when a metric search will
                                // actually run.
                                if (metricFederationId > 0)
                                {
                                    companyList = GetCSList();
                                }

                                if (null != companyList && companyList.Count > 0)
                                {
                                    int len = companyList.Count;
                                    int i = 0;
                                    // The original query is wrapped before the GUID clause so an
                                    // OR inside it cannot escape the filter. For example, q=err
                                    // with GUIDs A and B becomes (err) AND COMMSERVER_GUID IN
                                    // ('A','B' ).
                                    metricsQuery.Insert(0, "(").Append(")");
                                    metricsQuery.Append(" AND COMMSERVER_GUID IN (");
                                    foreach (CommCellEntity item in companyList)
                                    {
                                        i++;
                                        metricsQuery.Append("'");
                                        metricsQuery.Append(item.csGUID);
                                        metricsQuery.Append("'");
                                        if (i < len)
                                        {
                                            metricsQuery.Append(",");
                                        }
                                    }
                                    metricsQuery.Append(" )");
                                }
                                // If GetCSList returned null or an empty list, the metric query
                                // gets q unchanged.
                                m_qry.Append(WebUtility.UrlEncode(metricsQuery.ToString()));
                            }
                            else
                                m_qry.Append(WebUtility.UrlEncode(nameValue.value));
                        }
                    }
                }

                // The fq clause is appended to the custom query as built, without URL encoding.
                if (!string.IsNullOrEmpty(fq_str.ToString()))
                {
                    r_qry.Append("&fq=");
                    r_qry.Append(fq_str.ToString());
                }
                else
                {
                    // When no custom data source passed the permission check, the filter names
                    // data source -3 instead, so the custom search still carries an fq clause.
                    r_qry.Append("&fq=");
                    fq_str.Append("data_source:\"");
                    fq_str.Append(-3);
                    fq_str.Append("\"");
                    r_qry.Append(fq_str.ToString());
                }

                // Collects the formatted result of each search under its own key and is serialized
                // into response.result at the end.
                JObject mergedResult = new JObject();

                if (customFederationId > 0)
                {
                    Logger.Write(Severity.Trace, string.Format("Custom federation id [{0}] ,Custom federation Handler [{1}], query {2}", customFederationId, r_handlerName, r_qry));
                    // The custom search writes its raw JSON into r_request_out through ref. An
                    // error with errorCode above 0 is copied into the response, and processing
                    // continues.
                    Error dcError = new DCubeSearch().getInstance(DCubeSearch.DCubeSearchType.DCUBE_API_BASED_QUERY).PerformSearch(LoggedInUserId, customFederationId, r_handlerName, r_qry.ToString(), null, ref r_request_out);
                    if (null != dcError && dcError.errorCode > 0)
                    {
                        response.errorCode = dcError.errorCode;
                        response.errorMessage = dcError.errLogMessage;
                        Logger.Write(Severity.Error, "Custom report search failed with errorcode  [{0}] , message [{1}]", response.errorCode.ToString(), response.errorMessage);
                    }
                }

                // r_request_out starts as an empty string, so this block also runs when no custom
                // search was made, and FormatResponse then receives that empty string.
                if (r_request_out != null)
                {
                    Logger.Write(Severity.Trace,"Custom report query response " + r_request_out);
                    string finalResult = FormatResponse(r_request_out, dsList);
                    mergedResult.Add("CustomReport", finalResult);
                }
                
                // The metric search runs on its own, whatever the custom search returned.
                if (metricFederationId > 0)
                {
                    string m_request_out = "";
                    Logger.Write(Severity.Trace, string.Format("Metrics federation id [{0}] ,Metrics federation Handler [{1}], query {2}", metricFederationId, m_handlerName, m_qry));
                    Error dcError = new DCubeSearch().getInstance(DCubeSearch.DCubeSearchType.DCUBE_API_BASED_QUERY).PerformSearch(LoggedInUserId, metricFederationId, m_handlerName, m_qry.ToString(), null, ref m_request_out);
                    if (null != dcError && dcError.errorCode > 0)
                    {
                        response.errorCode = dcError.errorCode;
                        response.errorMessage = dcError.errLogMessage;
                        response.result = JsonConvert.SerializeObject(mergedResult);
                        Logger.Write(Severity.Error, "Metrics report search failed with errorcode  [{0}] , message [{1}]", response.errorCode.ToString(), response.errorMessage);
                    }
                    else
                    {
                        // A successful metric search sets errorCode to 0 even after a custom
                        // failure. The custom errorMessage is left in place.
                        response.errorCode = 0;
                        Logger.Write(Severity.Verbose, "Metrics report query response " + m_request_out);
                        string finalResult = FormatResponse(m_request_out, dsList);
                        Logger.Write(Severity.Trace, "Metrics report query response formatted " + finalResult);
                        mergedResult.Add("MetricReport", finalResult);
                    }
                }
                // Written after both searches, so the result holds whichever sections were added.
                response.result = JsonConvert.SerializeObject(mergedResult);

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                response.errorCode = 1;
                // Any exception, including a null data source list, reports this fixed message
                // with errorCode 1.
                response.errorMessage = "Invalid XML request";
            }
            return Ok(response);
        }

        [HttpPost("SetExcludeReport")]
        public IActionResult SetExcludeReport([FromBody]WebReportMsg.SetExcludeReportInfoReq req)
        {
            var handler = new CVWebHandlerWebReport();
            // The handler receives the acting user and locale to save the exclusion.
            return Ok(handler.SetExcludeReport(req, LoggedInUserId, CurrentLocaleId));
        }

        /// <summary>
        /// Changes the report analytics server. It writes audit entries that describe the change
        /// and, when the client differs from the previous one, hard-deletes every existing data
        /// source on the analytics web server. It then sets the push-on-demand flags and saves the
        /// new setting through the handler.
        /// </summary>
        [HttpPost("SetSearchServer")]
        public IActionResult SetSearchServer([FromBody]WebReportMsg.SetSearchServerInfoReq ServerInfoReq)
        {
            WebReportMsg.SetSearchServerInfoResp response = new WebReportMsg.SetSearchServerInfoResp();
            try
            {
                var handler = new CVWebHandlerWebReport();
                // A null body or client throws here, and the catch returns an empty
                // SetSearchServerInfoResp.
                int clientID = ServerInfoReq.client.clientId;
                // The currently configured client, read before anything changes, drives both the
                // audit text and whether data sources are deleted.
                int priorclientID = handler.GetReportAnalyticClient();

                EvGuiAuditCppSharp audit = new EvGuiAuditCppSharp();
                // Opens the audit operation for the acting user. The parameters added below are
                // written when guiAudit runs.
                audit.setGUIAuditOperation((int)GuiDefinitions.GUI_AUDIT_APPNAME.ADD_CHANGE_ELEMENTS, LoggedInUserId);


                // One container is reused for every audit message. Each SetMessageID call is
                // followed by push calls for that message's arguments.
                EvMessageContainerCppSharp msgContainer = new EvMessageContainerCppSharp();
                string analyticServerOldName = "";
                string destClientName = string.Empty;
                // Names are looked up only for IDs above 1. Otherwise they stay empty.
                if (clientID > 1)
                    destClientName = handler.GetClientName(clientID);
                if (priorclientID > 1)
                    analyticServerOldName = handler.GetClientName(priorclientID);
                if (priorclientID != clientID)
                {
                    // A new ID below 1 records the removal with the old name. A prior ID below 1
                    // records an add from none. Any other change records old and new names.
                    if (clientID < 1)
                    {
                        msgContainer.SetMessageID((int)GuiDefinitions.GUI_AUDIT_MSGDEFS.GUI_AUDIT_ANALYTICSREPORT_SERVERREMOVED, true);
                        msgContainer.push(analyticServerOldName);
                        audit.addGUIAuditParam(msgContainer);
                    }
                    else if (priorclientID < 1)
                    {
                        msgContainer.SetMessageID((int)GuiDefinitions.GUI_AUDIT_MSGDEFS.GUI_AUDIT_ANALYTICSREPORT_SERVERNONEADDED, true);
                        audit.addGUIAuditParam(msgContainer);
                    }
                    else
                    {
                        msgContainer.SetMessageID((int)GuiDefinitions.GUI_AUDIT_MSGDEFS.GUI_AUDIT_ANALYTICSREPORT_SERVERCHANGED, true);
                        msgContainer.push(analyticServerOldName);
                        msgContainer.push(destClientName);
                        audit.addGUIAuditParam(msgContainer);
                    }
                }
                // Every ID above 1 also records a user-defined server entry, even when the ID did
                // not change.
                if (clientID > 1)
                {
                    msgContainer.SetMessageID((int)GuiDefinitions.GUI_AUDIT_MSGDEFS.GUI_AUDIT_ANALYTICSREPORT_USERDEFINEDSERVERADDED, true);
                    msgContainer.push(destClientName);
                    audit.addGUIAuditParam(msgContainer);
                }
                // Writes all collected audit parameters in one call before any data source is
                // deleted.
                audit.guiAudit();

                // Deletion runs only on a real change. Errors in this block are logged and do not
                // stop the new setting from being saved.
                if (priorclientID != clientID)
                {
                    try
                    {
                        // Unlike the other callers in this class, this one passes true.
                        CVReportSearchMsgList dsList = handler.ReportSearchDataSourceInfo(true);
                        if (dsList.dataSourceList != null)
                        {
                            string analyticsWebServerURL = string.Empty;
                            // The analytics web server URL arrives through ref. An empty value
                            // skips all deletion.
                            handler.GetAnalyticWebServerURL(ref analyticsWebServerURL);

                            if (string.IsNullOrEmpty(analyticsWebServerURL))
                            {
                                Logger.Write(Severity.Error, " Unable to get the solarwebserverurl from GetSolarWebServerURL");
                            }
                            else
                            {
                                var commServeDBContext = provider.GetService<ICommServeRESTApiDBContext>();
                                string name = string.Empty;
                                string csname = string.Empty;
                                // Only csname is checked. The name value returned alongside it is
                                // not used.
                                commServeDBContext.GetCSName(ref name, ref csname);
                                if (string.IsNullOrEmpty(csname))
                                {
                                    Logger.Write(Severity.Error, " Unable to get the CSName from database");
                                }
                                else
                                {
                                    string spUserName = null;
                                    string spPassword = null;
                                    // The credentials are only checked for presence here. The
                                    // delete requests carry the session token added by
                                    // SendHTTPRequest.
                                    handler.GetAdminCredentials(ref spUserName, ref spPassword);
                                    if (spUserName != null && spPassword != null)
                                    {
                                        Logger.Write(Severity.Trace, $"User[{spUserName}] found!");

                                        string reqBody = ""; string deleteUrlResponse = "";
                                        string dsId = "";
                                        string dsName = "";

                                        // Each data source is deleted on its own with its own try
                                        // block, so one failure does not stop the rest.
                                        foreach (CVReportSearchMsg msg in dsList.dataSourceList)
                                        {
                                            dsId = msg.datasourceId.ToString();
                                            dsName = msg.dataSourceName.ToString();
                                            deleteUrlResponse = "";

                                            Logger.Write(Severity.Trace, "Deleting data sourceId {0} for data sourcename {1}", dsId, dsName);
                                            try
                                            {
                                                // IDs of 0 or below are skipped and get no delete
                                                // request.
                                                if (msg.datasourceId > 0)
                                                {

                                                    using WebResponse wr = SendHTTPRequest(analyticsWebServerURL + @"/dcube/deleteDataSource/" + dsId + @"?harddelete=true", "POST", reqBody, 30 * 1000, true);

                                                    if (wr != null)
                                                    {
                                                        HttpWebResponse httpResp = wr as HttpWebResponse;
                                                        XmlDocument xmlDoc = new XmlDocument();
                                                        xmlDoc.XmlResolver = null;
                                                        xmlDoc.Load(httpResp.GetResponseStream());
                                                        deleteUrlResponse = xmlDoc.OuterXml;
                                                        if(string.IsNullOrEmpty(deleteUrlResponse))
                                                            Logger.Write(Severity.Error, $"GetResponseStream failed for [{dsId}] ");
                                                    }
                                                   DM2ContentIndexingMsg.Error deleteDataSourceError = new DM2ContentIndexingMsg.Error();
                                                    // The reply is decoded as an Error message. An
                                                    // errorCode of 0 counts as deleted, and anything
                                                    // else is logged as a failure.
                                                    XMLDecoder.ReadXml(deleteUrlResponse, deleteDataSourceError);
                                                    if (deleteDataSourceError.errorCode == 0)
                                                    {
                                                        Logger.Write(Severity.Trace, "Successfully deleted the data {0} for data sourcename {1}",deleteUrlResponse, dsName);
                                                    }
                                                    else
                                                    {
                                                        Logger.Write(Severity.Error, "Failed while deletedata {0} for data sourcename {1}", deleteUrlResponse, dsName);
                                                    }
                                                }
                                                
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Write(Severity.Error, ex);
                                                Logger.Write(Severity.Error, "Failed while deletedata {0} for data sourcename {1}", deleteUrlResponse, dsName);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.Write(Severity.Error, "No Admin users present");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(Severity.Error, ex);
                    }
                }

                // The push-on-demand flags are set to "1" for any positive ID. The metric flag is
                // set only when metrics is installed.
                if (clientID > 0)
                {
                    string pushContent = "1";
                    var globalParams = new AppMgrCppSharp.CVGlobalParamCppSharp();
                    if (handler.IsMetricInstalled(0))
                    {
                        globalParams.set("PushMetricReportContentonDemand", pushContent);
                    }
                    globalParams.set("PushCustomReportContentonDemand", pushContent);
                }

                // The new server is saved last, so the audit and the deletions above always run
                // before the saved setting changes.
                response = handler.SetSearchServerInfo(ServerInfoReq, LoggedInUserId, CurrentLocaleId);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
            }
            return Ok(response);
        }

        [HttpPost("UpdateStoreItemCache")]
        public IActionResult UpdateStoreItemCache([FromBody]WebReportMsg.StoreItemResp req)
        {
            // The handler receives the fixed user ID 1, not the session user.
            var userId = 1;
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.UpdateStoreItemCache(req, userId));
        }

        [HttpPost("JobSummaryReport")]
        public IActionResult JobSummaryReport_MSG([FromBody] WebReportMsg.JobReportReq request)
        {
            // Logs each call at Info before handing the request to the handler.
            Logger.Write(Severity.Info, "Sending POST request for JobSummaryReport");
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.JobSummaryReport(request));

        }

        [HttpPost("VMArchiverReport")]
        public IActionResult VMArchiverReport([FromBody] WebReportMsg.VMArchiverReportReq request)
        {
            var handler = new CVWebHandlerWebReport();
            // Goes through the shared HandleWebReportRequest path with the acting user.
            return Ok(handler.HandleWebReportRequest(request, LoggedInUserId));
        }

        [HttpPost("GetSKUQuantityInfoRequest")]
        public IActionResult GetSKUQuantityInfoReq([FromBody] WebReportMsg.GetCommCellSKUsReq request)
        {
            var handler = new CVWebHandlerWebReport();
            // The handler receives the request as-is, with no user or locale.
            return Ok(handler.GetSKUQuantityInfo(request));
        }

        [HttpPost("GetCommCellSiteInfoRequest")]
        public IActionResult GetCommCellSiteInfoReq([FromBody] WebReportMsg.GetCommCellSiteReq request)
        {
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.GetCommCellSiteInfo(request));
        }

        /// <summary>
        /// Creates or edits a cloud company by starting the workflow named below with the request
        /// as XML input. It returns the job ID as text in msg.errorMessage when errorCode is 0.
        /// Other operation values leave the response as initialized.
        /// </summary>
        [HttpPost("CloudCompanyOperation")]
        public IActionResult CloudCompanyOperation([FromBody] WebReportMsg.CloudCompanyReq companyReqObj)
        {
            WebReportMsg.CloudCompanyResp response = new WebReportMsg.CloudCompanyResp();
            // companyInfo and msg are created up front, so every return path, including the catch,
            // can write into msg without null checks.
            response.companyInfo = new WebReportMsg.CloudCompanyInfo();
            response.msg = new AppMsg.GenericResp();
            dmReportHandler reportClient = new dmReportHandler();
            var workflowName = "Create Company Subgroup Users";

            try
            {
                // A missing body is reported in msg with errorCode 1 and no workflow is started.
                if (companyReqObj == null)
                {
                    response.msg.errorCode = 1;
                    response.msg.errorMessage = "Invalid XML request";
                }
                else
                {
                    // Only ADD and EDIT have a case. Every other value skips the switch and
                    // returns the response as initialized.
                    switch (companyReqObj.operation)
                    {
                        case CommonMsg.OperationType.ADD:
                        case CommonMsg.OperationType.EDIT:
                            string xmlInput = string.Empty;
                            // The acting user is written into the request before encoding, so
                            // whatever userId the caller sent is replaced.
                            companyReqObj.userId = LoggedInUserId;
                            xmlInput = XmlManagedMsg.XMLEncoder.encode(companyReqObj);
                            // The workflow input is the encoded request wrapped as
                            // <inputs><inputXml>...</inputXml></inputs>.
                            xmlInput = "<inputs><inputXml>" + xmlInput + "</inputXml></inputs>";
                            Logger.Write(Severity.Trace,
                                $"For loggged in user: {this.LoggedInUsername}, StartWorkflow Request XML: {xmlInput}");
                            // The workflow can run as a different user. Zero or a negative value
                            // means none was found, and the session user is used instead.
                            int userIdForWFExecution = reportClient.getUserToExecuteCompanySubGroupingWorkflow();
                            if (userIdForWFExecution <= 0)
                            {
                                Logger.Write(Severity.Trace,
                                    $"Failed to impersonate user. Proceeding with logged-in user permissions.");
                                userIdForWFExecution = LoggedInUserId;
                            }

                            // The Accept header picks the workflow output format. Only a header
                            // containing application/json selects JSON, and anything else,
                            // including no header, selects XML.
                            var outputFormat = base.WebSessionInfo.GetWebRequestHeaderValue("Accept");

                            StartWorkflow wfMsg = new StartWorkflow()
                            {
                                workflow = new WorkflowEntity() { workflowName = workflowName },
                                options = xmlInput,
                                outputFormat = (outputFormat != null && outputFormat.Contains("application/json")) ? OutputFormat.JSON : OutputFormat.XML
                            };
                            
                            // Item1 is the status and Item2 the response object. Item2 is logged
                            // before the status is checked.
                            var resObj = base.CommServRef.HandleMessage(wfMsg, false, userIdForWFExecution, CurrentLocaleId, "CloudCompanyOperation");
                            Logger.Write(Severity.Trace, $"StartWorkflow Response XML: {XmlManagedMsg.XMLEncoder.encodeForLogging(resObj.Item2)}");
                            var status = resObj.Item1;
                            // A non-zero status is reported as an unknown response with errorCode
                            // 1.
                            if (status == 0)
                            {
                                if (resObj.Item2 is StartWorkflowResponse)
                                {
                                    var workFlowResponseObj = (resObj.Item2 as StartWorkflowResponse);
                                    // A job ID of 0 or below is treated as a failure to start. For
                                    // example, jobId 4512 gives errorCode 0 and errorMessage
                                    // "4512".
                                    if (workFlowResponseObj.jobId > 0)
                                    {
                                        response.msg.errorCode = 0;
                                        response.msg.errorMessage = workFlowResponseObj.jobId.ToString();
                                    }
                                    else
                                    {
                                        response.msg.errorCode = 1;
                                        response.msg.errorMessage = "Error in triggering workflow.";
                                        Logger.Write(Severity.Error, $"Error in triggering workflow. Received errornous job id.");
                                    }
                                }
                                else if (resObj.Item2 is CVGuiMsg.GenericResp)
                                {
                                    var genericResponse = (resObj.Item2 as CVGuiMsg.GenericResp);
                                    response.msg.errorCode = genericResponse.errorCode;
                                    // The workflow layer's message is used only when its specified
                                    // flag is set. Otherwise the text is "Unknown error".
                                    response.msg.errorMessage = (genericResponse.errorMessageFieldSpecified) ? genericResponse.errorMessage : "Unknown error";
                                    Logger.Write(Severity.Error, $"Received error response from workflow layer: [" + response.msg.errorMessage + "]" );
                                }
                                else
                                {
                                    Logger.Write(Severity.Error, $"Received unknown response from workflow layer.");
                                    response.msg.errorCode = 1;
                                    response.msg.errorMessage = "Unkown response";
                                }
                            }
                            else
                            {
                                Logger.Write(Severity.Error, $"Error in executing workflow.");
                                response.msg.errorCode = 1;
                                response.msg.errorMessage = "Unkown response";
                            }

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                response.msg.errorCode = 1;
                response.msg.errorMessage = ex.Message;
            }

            return Ok(response);
        }

        [HttpPost("UserPreferences")]
        public IActionResult UserPreferences([FromBody] CommonMsg.UserPreferencesReq request)
        {
            CVWebHandlerWebReport webreport = new CVWebHandlerWebReport();
            // The handler's message-based preferences method receives the request with no user
            // added.
            return Ok(webreport.UserPreferences_MSG(request));
        }

        [HttpPost("CustomerUserOrGroupInfoRequest")]
        public IActionResult GetCustomerUserOrGroupInfoReq_MSG([FromBody] WebReportMsg.GetCustomerUserGroupsInfoReq request)
        {
            // The whole request is XML-encoded into the Info log on every call.
            Logger.Write(Severity.Info, @$"Sending POST request for CustomerUserOrGroupInfoReq [{XmlManagedMsg.XMLEncoder.encode(request)}]");
            var handler = new CVWebHandlerWebReport();
            return Ok(handler.CustomerUserOrGroupInfoReq(request));
        }

        /// <summary>
        /// Renames the fields in grouped search results to the display names in each data source's
        /// column list. It returns the reshaped JSON, or null when the input does not parse as an
        /// object or any step throws.
        /// </summary>
        private string FormatResponse(string jsonStr, CVGuiMsg.CVReportSearchMsgList dsList)
        {
            string result = "";
            try
            {
                // The cast requires a JSON object at the top level. An array or other token throws
                // an InvalidCastException, which the catch turns into null.
                JObject joResponse = (JObject)JsonConvert.DeserializeObject(jsonStr);
                if (joResponse != null)
                {
                    // Only grouped.data_source.groups is reshaped. Any missing level leaves the
                    // response as parsed and it is returned unchanged.
                    JObject grouped = (JObject)joResponse["grouped"];
                    if (grouped != null)
                    {
                        JToken dsgrouped = grouped["data_source"];
                        if (dsgrouped != null)
                        {
                            JArray jGroupArray = (JArray)dsgrouped["groups"];
                            if (jGroupArray != null)
                            {
                                foreach (JObject group in jGroupArray)
                                {
                                    // A group with no groupValue key throws on ToString, which
                                    // ends in the catch and returns null.
                                    string groupValue = group["groupValue"].ToString();
                                    if (!string.IsNullOrEmpty(groupValue))
                                    {
                                        // The group value must be an integer data source ID, for
                                        // example "12". Non-numeric text throws and returns null.
                                        int dsId = Convert.ToInt32(groupValue);
                                        JObject docList = (JObject)group["doclist"];
                                        if (docList != null)
                                        {
                                            foreach (JToken docItem in (JArray)docList["docs"])
                                            {
                                                // The matching data source is looked up once for
                                                // each document.
                                                if (dsList.dataSourceList != null)
                                                {
                                                    // Find returns the first data source with this ID,
                                                    // or null when none matches.
                                                    CVReportSearchMsg dataSource = dsList.dataSourceList.Find(x => x.datasourceId == dsId);
                                                    if (dataSource != null)
                                                    {

                                                        JObject jdocItem = (JObject)docItem;
                                                        // Matches are collected first and changed after the
                                                        // loop, because removing properties while
                                                        // enumerating Children would break the enumeration.
                                                        List<JToken> jtokenRemove = new List<JToken>();
                                                        List<JToken> jTokenToAdd = new List<JToken>();
                                                        foreach (JToken jtToken in jdocItem.Children())
                                                        {
                                                            if (dataSource.metaData != null && dataSource.metaData.columnList != null)
                                                            {

                                                                JProperty jProperty = jtToken as JProperty;
                                                                if (jProperty != null)
                                                                {
                                                                    // A column entry maps the stored field name (name)
                                                                    // to its display name (value). For example, an entry
                                                                    // with name col_1 and value Client Name turns
                                                                    // "col_1": 5 into "Client Name": 5.
                                                                    NameValue colName = dataSource.metaData.columnList.Find(x => x.name == jProperty.Name);
                                                                    if (colName != null)
                                                                    {
                                                                        // The renamed property keeps the original value.
                                                                        // Unmatched properties stay as they are.
                                                                        JProperty jprop = new JProperty(colName.value, jProperty.Value);
                                                                        jtokenRemove.Add(jtToken);
                                                                        jTokenToAdd.Add(jprop);
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        foreach (JToken remove in jtokenRemove)
                                                        {
                                                            remove.Remove();
                                                        }
                                                        foreach (JToken add in jTokenToAdd)
                                                        {
                                                            // Renamed properties are appended, so they move to
                                                            // the end of the document object.
                                                            jdocItem.Add(add);
                                                        }
                                                        // Skips the no-match trace below for a document that
                                                        // had a matching data source.
                                                        continue;
                                                    }
                                                    // Logged once for each document in a group whose ID
                                                    // is not in the list.
                                                    Logger.Write(Severity.Trace, "No match found in db " + groupValue);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.Write(Severity.Trace, "groupValue or data source Id not found in json");
                                    }
                                }
                            }
                        }
                    }
                }
                // null passes through as null, and any parsed object is returned as trimmed JSON
                // text whether or not any field was renamed.
                if (joResponse == null)
                    result = null;
                else
                {
                    result = joResponse.ToString().Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Returns the CommCells the logged-in user may see for metrics, taken from
        /// CloudSurveyUser. It returns null when the response is missing, surveycapability is not
        /// 0, the list is null, or the call throws.
        /// </summary>
        private List<CommCellEntity> GetCSList()
        {
            try
            {
                // The request carries only the session user ID, which is also passed as the acting
                // user.
                WebReportMsg.CloudMetricsUserReq req = new WebReportMsg.CloudMetricsUserReq();
                req.user = new CvEntitiesMsg.UserEntity();
                req.user.userId = LoggedInUserId;
                CVWebHandlerWebReport handler = new CVWebHandlerWebReport();
                WebReportMsg.CloudMetricsUserResp resp = handler.CloudSurveyUser(req, LoggedInUserId);
                if (resp != null)
                {
                    // Only a capability value of 0 yields a list. ReportSearchRequest then adds
                    // the GUID filter only when that list is non-empty.
                    if (0 == resp.surveycapability)
                    {
                        if (resp.commcells != null)
                        {
                            return resp.commcells;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Write(Severity.Error, ex);
            }
            return null;
        }

        /// <summary>
        /// Sends an HTTP request with the process's default credentials and an optional session
        /// token. It returns the response even for an HTTP error status, and callers must dispose
        /// it and check it for null.
        /// </summary>
        public WebResponse SendHTTPRequest(string url, string method, string bodyData, int timeOut, bool includeLoginToken = false)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // DefaultCredentials carries the identity the web server process runs under, not
                // the logged-in user.
                request.Credentials = CredentialCache.DefaultCredentials;
                // The timeout is in milliseconds. Callers in this class pass 30 * 1000, which is
                // 30 seconds.
                request.Timeout = timeOut;
                // A blank method leaves the HttpWebRequest default of GET.
                if (!string.IsNullOrWhiteSpace(method))
                {
                    request.Method = method;
                }

                if (includeLoginToken)
                {
                    string qSDKToken = base.WebSessionInfo.GetQSDKToken();
                    // The session's QSDK token goes in a Cookie2 header, so the remote server sees
                    // the same logged-in session.
                    request.Headers.Add("Cookie2", qSDKToken);
                }

                // A body is written only for non-GET methods. It is UTF-8 encoded, and the stream
                // is closed before GetResponse is called.
                if (bodyData != null && method.ToUpper() != "GET")
                {
                    byte[] dataBytes = Encoding.UTF8.GetBytes(bodyData);
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(dataBytes, 0, dataBytes.Length);
                    }
                }

                return request.GetResponse();
            }
            catch (WebException wex)
            {
                // A WebException with an error status still returns the server's response. When no
                // response exists, as after a timeout, this is null. Other exception types are not
                // caught here and reach the caller.
                return wex.Response;
            }
        }
    }
}
