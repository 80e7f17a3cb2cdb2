// Stand-ins for the web servers that the reports API calls over HTTP: the analytics engine's web
// server, which deletes a data source's documents from the search stand-in, and the global licence
// server named by CommservSurveyForward, which asks the CommServe stand-in and refuses every licence key.
using CommServeHost;
using CvEntitiesMsg;
using DM2ContentIndexingMsg;
using Microsoft.AspNetCore.Mvc;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Stubs
{
    public class RemoteServersController : ControllerBase
    {
        [HttpPost("dcube/deleteDataSource/{id}")]
        public IActionResult DeleteDataSource(int id)
        {
            var error = new Error();
            if (CommServe.Current.dataSources.Exists(d => d.datasourceId == id))
            {
                int deleted = CommServe.Current.documents.RemoveAll(d => (int)d["data_source"] == id);
                error.errLogMessage = $"{deleted} documents of data source {id} deleted";
            }
            else
            {
                error.errorCode = 1;
                error.errLogMessage = $"No data source {id}";
            }
            return Content(XMLEncoder.encode(error), "application/xml");
        }

        [HttpGet("RestServlet/GetCustomerLicenseUsage")]
        public IActionResult GetCustomerLicenseUsage(string ccguid)
        {
            var answer = CommServe.Current.HandleMessage(new CommCellEntity { csGUID = ccguid }, false, 0, 0, "GetCustomerLicenseUsage").Item2;
            return Content(XMLEncoder.encode(answer), "application/xml");
        }

        [HttpPost("RestServlet/MetallicLicenseKey")]
        public IActionResult MetallicLicenseKey()
        {
            return Content(XMLEncoder.encode(CommServe.Current.RefuseLicenseKey()), "application/xml");
        }
    }
}
