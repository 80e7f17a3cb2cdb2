/*
 * Checks that report and configuration routes pass their request to the CommServe as a message of
 * a given type, for the user named by the auth token. The checks read the generic answer's
 * errorCode and errorMessage. A second test covers how the body is read: an empty body is refused,
 * and an XML body with XML accepted in return gives back XML.
 */
using System.Threading.Tasks;
using Xunit;

namespace WebServer.Tests
{
    public class ForwardedJobsTests : ServerTest
    {
        public ForwardedJobsTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// Each row gives the HTTP method, the route, and the message type that the CommServe
        /// reports it handled. Some routes share a type: CSConfig and CommServConfig both send
        /// ReportsCSConfigReq, and the two FLA report routes both send
        /// FileArchiverPredictionFLAReportReq. ProxyClientsAssociation is the only GET, and it
        /// sends a UserEntity.
        /// </summary>
        [Theory]
        [InlineData("POST", "CommCellGroupOperation", "CommCellGroupOperationReq")]
        [InlineData("POST", "CommCellSecurityOperation", "CommCellSecurityReq")]
        [InlineData("POST", "RegFrgnCell", "CN2CellRegReq")]
        [InlineData("POST", "UnRegisterCommCell", "CN2RemoveCellRegReq")]
        [InlineData("POST", "AuditTrailReport", "AuditTrailReportReq")]
        [InlineData("POST", "AssociateCloudUserCapability", "CloudUserCapabilityOperationReq")]
        [InlineData("POST", "CheckCloudUserCapability", "CheckCloudUserCapabilityReq")]
        [InlineData("POST", "CloudSurveyConfig", "CloudSurveyConfigReq")]
        [InlineData("POST", "CommServTree", "CommServTreeReq")]
        [InlineData("POST", "FileArchiverClientReport", "FileArchiverPredictionClientReportReq")]
        [InlineData("POST", "FileArchiverClientVolSummaryReport", "FileArchiverPredictionClientReportReq")]
        [InlineData("POST", "FileArchiverClientVolFLAReport", "FileArchiverPredictionFLAReportReq")]
        [InlineData("POST", "FileArchiverFLAReport", "FileArchiverPredictionFLAReportReq")]
        [InlineData("POST", "GetTilesReq", "GetTilesReq")]
        [InlineData("POST", "ProfileEmailRequest", "GetProfileNotifierEmailReq")]
        [InlineData("POST", "ProfileFeedback", "ProfileFeedbackReq")]
        [InlineData("POST", "ProfileRequest", "ProfileReq")]
        [InlineData("POST", "ReportsTagViewEdit", "TagViewEditReq")]
        [InlineData("POST", "GetExcludeReport", "GetExcludeReportInfoReq")]
        [InlineData("POST", "SetExcludeFromSLA", "SetSLAPropertyReq")]
        [InlineData("POST", "GetSLAConfiguration", "GetSLAPropertyReq")]
        [InlineData("POST", "ArraySnapReport", "ArraySnapReportReq")]
        [InlineData("POST", "CheckClientReadiness", "CheckClientReadinessReq")]
        [InlineData("POST", "CSConfig", "ReportsCSConfigReq")]
        [InlineData("POST", "CommCellGrowthReport", "CommCellGrowthRequest")]
        [InlineData("POST", "CommServConfig", "ReportsCSConfigReq")]
        [InlineData("POST", "SLAReport", "SLAReportReq")]
        [InlineData("POST", "GetCommcellProfileReq", "GetCommcellProfileReq")]
        [InlineData("POST", "ReportConfigRequest", "ReportConfigReq")]
        [InlineData("POST", "SetExcludeReport", "SetExcludeReportInfoReq")]
        [InlineData("POST", "UpdateStoreItemCache", "StoreItemResp")]
        [InlineData("POST", "JobSummaryReport", "JobReportReq")]
        [InlineData("POST", "VMArchiverReport", "VMArchiverReportReq")]
        [InlineData("POST", "GetSKUQuantityInfoRequest", "GetCommCellSKUsReq")]
        [InlineData("POST", "GetCommCellSiteInfoRequest", "GetCommCellSiteReq")]
        [InlineData("POST", "UserPreferences", "UserPreferencesReq")]
        [InlineData("POST", "CustomerUserOrGroupInfoRequest", "GetCustomerUserGroupsInfoReq")]
        [InlineData("GET", "ProxyClientsAssociation", "UserEntity")]
        public async Task CommServeAnswersTheForwardedMessageForTheLoggedInUser(string method, string route, string messageType)
        {
            // POST uses the default "{}" body, so an empty JSON object is enough for every listed
            // route. GET sends no body.
            var answer = method == "GET" ? await Get(route) : await Post(route);

            Assert.Equal(0, (int)answer["errorCode"]);
            // StartsWith is used because the message can carry more text after the user. The
            // default token's user is admin, with id 1.
            Assert.StartsWith($"{messageType} handled for user admin (1)", (string)answer["errorMessage"]);
        }

        [Fact]
        public async Task BodiesComeAsJsonOrXmlAndAnEmptyOneIsRefused()
        {
            // A truly empty body is different from the "{}" used above: this route answers it with
            // error code 1 instead of forwarding it.
            var empty = await Post("CommCellSecurityOperation", "");
            Assert.Equal(1, (int)empty["errorCode"]);
            Assert.Equal("Incorrect CommCell parameter", (string)empty["errorMessage"]);

            // The body is sent as XML and XML is asked for in return, so the raw text is checked
            // instead of being parsed as JSON. The root element is GenericResp, and the user is
            // the non-admin token's user, id 5.
            string xml = await Send("POST", "CSConfig", "<ReportsCSConfigReq />", "QSDK-tina", "application/xml", "application/xml");
            Assert.StartsWith("<GenericResp", xml);
            Assert.Contains("ReportsCSConfigReq handled for user tina (5)", xml);
        }
    }
}
