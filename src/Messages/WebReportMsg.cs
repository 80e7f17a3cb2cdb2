/*
 * Holds the request and answer messages of the web-report calls. The empty classes carry nothing
 * but their type, which tells the receiver which call is being made.
 */
using System.Collections.Generic;

namespace WebReportMsg
{
    public class CommCellGroupOperationReq { }
    public class CommCellSecurityReq { }
    public class AuditTrailReportReq { }
    public class CloudUserCapabilityOperationReq { }
    public class CheckCloudUserCapabilityReq { }
    public class CloudSurveyConfigReq { }
    public class CommServTreeReq { }
    public class FileArchiverPredictionClientReportReq { }
    public class FileArchiverPredictionFLAReportReq { }
    public class GetTilesReq { }
    public class ProfileFeedbackReq { }
    public class ProfileReq { }
    public class TagViewEditReq { }
    public class GetExcludeReportInfoReq { }
    public class ArraySnapReportReq { }
    public class ReportsCSConfigReq { }
    public class CommCellGrowthRequest { }
    public class SLAReportReq { }
    public class GetCommcellProfileReq { }
    public class ReportConfigReq { }
    public class SetExcludeReportInfoReq { }
    public class StoreItemResp { }
    public class JobReportReq { }
    public class VMArchiverReportReq { }
    public class GetCommCellSKUsReq { }
    public class GetCommCellSiteReq { }
    public class GetCustomerUserGroupsInfoReq { }
    public class CloudCompanyInfo { }

    public class CloudMetricsUserReq
    {
        public CvEntitiesMsg.UserEntity user { get; set; }
    }

    public class CloudMetricsUserResp
    {
        /// <summary>
        /// CloudSurveyUser sets this to 1 for CommCell admins. Other users keep 0, and commcells is
        /// filled instead.
        /// </summary>
        public int surveycapability { get; set; }
        /// <summary>
        /// Left null, not empty, for admins.
        /// </summary>
        public List<CvEntitiesMsg.CommCellEntity> commcells { get; set; }
    }

    public class SetSearchServerInfoReq
    {
        /// <summary>
        /// SetSearchServerInfo reads client.clientId without a null check, so this must be set.
        /// </summary>
        public CvEntitiesMsg.ClientEntity client { get; set; }
    }

    public class SetSearchServerInfoResp
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }

    public class CloudCompanyReq
    {
        /// <summary>
        /// Defaults to 0, which is neither ADD nor EDIT.
        /// </summary>
        public CommonMsg.OperationType operation { get; set; }
        public int userId { get; set; }
    }

    public class CloudCompanyResp
    {
        public CloudCompanyInfo companyInfo { get; set; }
        public AppMsg.GenericResp msg { get; set; }
    }
}
