/*
 * Tests report search. They check whether search is configured and list the data sources, then run
 * searches for two users. Those searches rename columns to display names, drop reports the user
 * may not use and drop documents from commcells the user cannot see. Finally they change the
 * search server, which deletes the old documents, sets the push flags and writes an audit entry.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebServer.Tests
{
    public class ReportSearchTests : ServerTest
    {
        public ReportSearchTests(ServerFixture server) : base(server) { }

        // The documents found, by data source, from the search answer.
        private async Task<JObject> Search(string q, string token = "QSDK-admin")
        {
            // The query goes in as the single q entry of the QueryParameters list in a JSON body.
            var answer = await Post("ReportSearchRequest", $"{{\"QueryParameters\":[{{\"name\":\"q\",\"value\":\"{q}\"}}]}}", token);
            Assert.Equal(0, (int)answer["errorCode"]);
            var found = new JObject();
            // The result is text holding a JSON object keyed by report, and each value is itself
            // JSON text of a grouped search answer. Every group's documents are stored under its
            // groupValue, the data source id. A later report's group for the same source replaces
            // an earlier one.
            foreach (var report in JObject.Parse((string)answer["result"]).Properties())
                foreach (var group in JObject.Parse((string)report.Value)["grouped"]["data_source"]["groups"])
                    found[(string)group["groupValue"]] = group["doclist"]["docs"];
            return found;
        }

        [Fact]
        public async Task SearchConfigurationListsTheDataSources()
        {
            Assert.Equal(1, (int)(await Get("isReportSearchConfigured"))["id"]);
            // The answer is a JSON string, so it is parsed a second time to get the object keyed
            // by data source id.
            var list = JObject.Parse((string)await Get("ReportSearchConfigList"));
            Assert.Equal(new[] { "101", "102", "201" }, list.Properties().Select(p => p.Name));
            Assert.Equal("Job Summary", (string)list["101"]["ReportName"]);

            // Once the shared list is emptied, search counts as not configured.
            CommServe.dataSources.Clear();
            Assert.Equal(0, (int)(await Get("isReportSearchConfigured"))["id"]);
        }

        [Fact]
        public async Task SearchRenamesColumnsAndKeepsToPermittedReportsAndVisibleCommcells()
        {
            // The "*" query matches everything, giving the admin 2, 1 and 2 documents. Column
            // names come back in display form, such as Client and Size (GB).
            var admin = await Search("*");
            Assert.Equal(new[] { 2, 1, 2 }, new[] { "101", "102", "201" }.Select(id => admin[id].Count()));
            Assert.Equal("fs01", (string)admin["101"][0]["Client"]);
            Assert.Equal(120, (int)admin["102"][0]["Size (GB)"]);

            var tina = await Search("*", "QSDK-tina");
            // For the non-admin, source 102 is missing entirely.
            Assert.Null(tina["102"]);
            Assert.Equal(2, tina["101"].Count());
            Assert.Equal(new[] { "8F2C1A40-0001" }, tina["201"].Select(d => (string)d["COMMSERVER_GUID"]));
            var either = await Search("Warning OR Good", "QSDK-tina");
            Assert.Equal(new[] { "8F2C1A40-0001" }, either["201"].Select(d => (string)d["COMMSERVER_GUID"]));

            var owner = await Search("R&D");
            // A source with no hits must still return a group with an empty doc list; otherwise
            // Count on the null token would throw.
            Assert.Equal(new[] { 1, 0, 0 }, new[] { "101", "102", "201" }.Select(id => owner[id].Count()));

            var failed = await Search("failed");
            Assert.Equal(new[] { "db02" }, failed["101"].Select(d => (string)d["Client"]));
        }

        [Fact]
        public async Task ChangingTheSearchServerDeletesTheOldDataSourcesAndIsAudited()
        {
            // Client 3 is already the search server, so all five documents stay and the single
            // audit entry has no change record.
            var unchanged = await Post("SetSearchServer", "{\"client\":{\"clientId\":3}}");
            Assert.Equal(0, (int)unchanged["errorCode"]);
            Assert.Equal(5, CommServe.documents.Count);
            Assert.DoesNotContain("SERVERCHANGED", CommServe.auditTrail.Single());

            // A new server deletes every document through the deleteDataSource route over HTTP,
            // records the old and new names, and sets both push flags.
            await Post("SetSearchServer", "{\"client\":{\"clientId\":4}}");
            Assert.Empty(CommServe.documents);
            Assert.Contains("GUI_AUDIT_ANALYTICSREPORT_SERVERCHANGED(analytics01, analytics02)", CommServe.auditTrail.Last());
            Assert.Equal("1", CommServe.globalParams["PushCustomReportContentonDemand"]);
            Assert.Equal("1", CommServe.globalParams["PushMetricReportContentonDemand"]);

            // Client id 0 removes the server, and the audit entry names the previous one.
            await Post("SetSearchServer", "{\"client\":{\"clientId\":0}}");
            Assert.Contains("GUI_AUDIT_ANALYTICSREPORT_SERVERREMOVED(analytics02)", CommServe.auditTrail.Last());
        }
    }
}
