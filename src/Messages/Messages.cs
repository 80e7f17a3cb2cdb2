/*
 * Plain message classes with public get/set properties, grouped by namespace, which handlers send
 * to CommServe.HandleMessage or return as answers. Because XMLEncoder serializes by runtime type
 * with no attributes here, each property name becomes an XML element of the same name, so renaming
 * a property changes the XML text.
 */
using System.Collections.Generic;

namespace AppMsg
{
    /// <summary>
    /// This is distinct from CVGuiMsg.GenericResp, which derives from ProcessingInfoBase and adds
    /// errorMessageFieldSpecified. CloudCompanyResp uses this one.
    /// </summary>
    public class GenericResp
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }

    public class IdName
    {
        /// <summary>
        /// Unsigned, unlike the int ids in the other messages.
        /// </summary>
        public uint id { get; set; }
        public string name { get; set; }
    }

    public class SetSLAPropertyReq { }
    public class GetSLAPropertyReq { }
    public class CheckClientReadinessReq { }
}

namespace ApiMsg
{
    public class GetProfileNotifierEmailReq { }
}

namespace EVGuiMsg
{
    public class CN2CellRegReq { }
    public class CN2RemoveCellRegReq { }
}

namespace CommonMsg
{
    /// <summary>
    /// The explicit values start at 1, so a field left at its default of 0 matches neither member.
    /// </summary>
    public enum OperationType
    {
        ADD = 1,
        EDIT = 2
    }

    public class UserPreferencesReq { }
}

namespace CvEntitiesMsg
{
    public class CommCellEntity
    {
        public string csGUID { get; set; }
    }

    public class UserEntity
    {
        public int userId { get; set; }
    }

    public class ClientEntity
    {
        public int clientId { get; set; }
    }

    public class WorkflowEntity
    {
        public string workflowName { get; set; }
    }
}

namespace WorkflowMsg
{
    /// <summary>
    /// In controller JSON output, the registered JsonStringEnumConverter writes these as the names
    /// "XML" and "JSON" rather than 0 and 1.
    /// </summary>
    public enum OutputFormat
    {
        XML,
        JSON
    }

    public class StartWorkflow
    {
        public CvEntitiesMsg.WorkflowEntity workflow { get; set; }
        public string options { get; set; }
        public OutputFormat outputFormat { get; set; }
    }

    public class StartWorkflowResponse
    {
        public int jobId { get; set; }
    }
}

namespace DM2ContentIndexingMsg
{
    public class Error
    {
        public int errorCode { get; set; }
        public string errLogMessage { get; set; }
    }
}

namespace CVGuiMsg
{
    public class ProcessingInfoBase { }

    /// <summary>
    /// Deriving from ProcessingInfoBase lets CommCellSecurityOperation's as-cast keep this answer
    /// instead of yielding null.
    /// </summary>
    public class GenericResp : ProcessingInfoBase
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
        public bool errorMessageFieldSpecified { get; set; }
    }

    public class CommCellHealthResp
    {
        public int healthGoodCount { get; set; }
        public int healthInfoCount { get; set; }
        public int healthWarningCount { get; set; }
        public int healthCriticalCount { get; set; }
        public int healthUnknownCount { get; set; }
    }

    public class NameValue
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class ReportSearchRequest
    {
        public List<NameValue> QueryParameters { get; set; }
    }

    public class ReportSearchResp
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
        public string result { get; set; }
    }

    /// <summary>
    /// Values run from 0 in declaration order, so REPORT_SEARCH_FEDERATION_TYPE_CUSTOM is the type
    /// of a newly created CVReportSearchMsg.
    /// </summary>
    public enum CVReportSearchMsgType
    {
        REPORT_SEARCH_FEDERATION_TYPE_CUSTOM,
        REPORT_SEARCH_FEDERATION_TYPE_METRIC,
        REPORT_SEARCH_DATASOURCE_TYPE_CUSTOM,
        REPORT_SEARCH_DATASOURCE_TYPE_METRIC
    }

    public class CVReportSearchMetaData
    {
        public string handlerName { get; set; }
        public string reportName { get; set; }
        public string tableName { get; set; }
        public string description { get; set; }
        public string hyperLink { get; set; }
        public List<NameValue> columnList { get; set; }
    }

    public class CVReportSearchMsg
    {
        public CVReportSearchMsgType type { get; set; }
        public int federationId { get; set; }
        /// <summary>
        /// DCubeSearch.PerformSearch searches only entries whose federationId equals the requested
        /// one and whose datasourceId is above 0. It then keeps documents whose data_source equals
        /// this id.
        /// </summary>
        public int datasourceId { get; set; }
        public string dataSourceName { get; set; }
        public int reportId { get; set; }
        public CVReportSearchMetaData metaData { get; set; }
    }

    public class CVReportSearchMsgList
    {
        public List<CVReportSearchMsg> dataSourceList { get; set; }
    }
}
