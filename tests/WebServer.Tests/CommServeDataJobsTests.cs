/*
 * Tests for the CommServe-backed routes that count commcell health, sync group membership,
 * describe survey users, check metrics access, process collected results, start the company
 * workflow and ask about licences. Each test reads answers through the Get, Post and Send helpers
 * of ServerTest. Some tests change the shared CommServe state directly and then check that the
 * next answer follows the change. Because the ServerTest constructor reloads that state, these
 * changes do not carry over into the next test.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebServer.Tests
{
    public class CommServeDataJobsTests : ServerTest
    {
        public CommServeDataJobsTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// Reads the five health totals in this fixed order: good, info, warning, critical,
        /// unknown. The arrays asserted below use the same order.
        /// </summary>
        private static int[] Counts(JToken health) =>
            new[] { "healthGoodCount", "healthInfoCount", "healthWarningCount", "healthCriticalCount", "healthUnknownCount" }.Select(n => (int)health[n]).ToArray();

        [Fact]
        public async Task HealthIsCountedOverTheCommcellsTheUserSeesNarrowedByUniqueIdAndGroup()
        {
            // With zero for both the unique id and the group, nothing is narrowed, so the admin
            // sees four commcells: one good, one warning, one critical and one unknown.
            Assert.Equal(new[] { 1, 0, 1, 1, 1 }, Counts(await Get("CommcellHealthStatus?CommServUniqueId=0&GroupId=0")));
            // The non-admin token sees only two of those four commcells, the good one and the
            // critical one.
            Assert.Equal(new[] { 1, 0, 0, 1, 0 }, Counts(await Get("CommcellHealthStatus?CommServUniqueId=0&GroupId=0", "QSDK-tina")));
            // Narrowing to unique id 12 leaves only the critical commcell.
            Assert.Equal(new[] { 0, 0, 0, 1, 0 }, Counts(await Get("CommcellHealthStatus?CommServUniqueId=12&GroupId=0")));
            // Group 1 holds the good and critical commcells.
            Assert.Equal(new[] { 1, 0, 0, 1, 0 }, Counts(await Get("CommcellHealthStatus?CommServUniqueId=0&GroupId=1")));
        }

        [Fact]
        public async Task GroupSyncAssociatesAndRemovesTheCompanysCommcellsAndNamesAMissingParameter()
        {
            // Operation type 1 adds the named company's commcells to its group.
            Assert.Equal(0, (int)(await Get("SyncCommcellGroupAssociation?groupName=Globex&operationType=1"))["errorCode"]);
            // After the sync, group 2 counts the warning and the unknown commcell.
            Assert.Equal(new[] { 0, 0, 1, 0, 1 }, Counts(await Get("CommcellHealthStatus?CommServUniqueId=0&GroupId=2")));

            // Operation type 0 with group type 1 takes the same commcells out again, so the next
            // count is all zeros.
            await Get("SyncCommcellGroupAssociation?groupName=Globex&operationType=0&groupType=1");
            Assert.Equal(new[] { 0, 0, 0, 0, 0 }, Counts(await Get("CommcellHealthStatus?CommServUniqueId=0&GroupId=2")));

            // The parameter errors still come back with a success status, because Send would throw
            // on any other status. The error message names the parameter at fault.
            var missing = await Get("SyncCommcellGroupAssociation?operationType=1");
            Assert.Equal(1, (int)missing["errorCode"]);
            Assert.Contains("groupName", (string)missing["errorMessage"]);
            var notANumber = await Get("SyncCommcellGroupAssociation?groupName=Globex&operationType=one");
            Assert.Contains("operationType", (string)notANumber["errorMessage"]);
        }

        [Fact]
        public async Task AdminsHaveFullSurveyCapabilityOthersSeeTheirCommcells()
        {
            var admin = await Post("CloudSurveyUser");
            Assert.NotEqual(0, (int)admin["surveycapability"]);
            // The field is present but null for an admin; if it were absent, reading Type would
            // throw.
            Assert.Equal(JTokenType.Null, admin["commcells"].Type);

            var tina = await Post("CloudSurveyUser", token: "QSDK-tina");
            Assert.Equal(0, (int)tina["surveycapability"]);
            // A non-admin gets capability 0 and the csGUIDs of the commcells they can see, in this
            // order.
            Assert.Equal(new[] { "8F2C1A40-0001", "8F2C1A40-0002" }, tina["commcells"].Select(c => (string)c["csGUID"]));
        }

        [Fact]
        public async Task MetricsAreAccessibleWhereInstalledOnTheCommServesOwnClient()
        {
            Assert.Equal(1, (int)(await Post("isMetricsAccessible"))["id"]);
            // This changes the shared state in place, and the next request already sees the
            // change.
            CommServe.clients.Find(c => c.clientId == CommServe.commServClientId).metricsInstalled = false;
            Assert.Equal(0, (int)(await Post("isMetricsAccessible"))["id"]);
        }

        [Fact]
        public async Task OnlyAdminsProcessCollectedResultsOnce()
        {
            // A non-admin processes nothing. The first admin call processes two results and the
            // second processes none, because they are already done.
            Assert.Equal(0, (int)await Post("ProcessCollectedResults", token: "QSDK-tina"));
            Assert.Equal(2, (int)await Post("ProcessCollectedResults"));
            Assert.Equal(0, (int)await Post("ProcessCollectedResults"));
            // The total is still four, compared with the counts at the start of the file, but it
            // has moved from warning and unknown into good and info.
            Assert.Equal(new[] { 2, 1, 0, 1, 0 }, Counts(await Get("CommcellHealthStatus?CommServUniqueId=0&GroupId=0")));
        }

        [Fact]
        public async Task CompanyOperationStartsTheWorkflowWithANewJobIdEachCall()
        {
            var first = await Post("CloudCompanyOperation", "{\"operation\":\"ADD\"}");
            var second = await Post("CloudCompanyOperation", "{\"operation\":\"EDIT\"}", "QSDK-tina");
            Assert.Equal(0, (int)first["msg"]["errorCode"]);
            // The job id comes back as text in errorMessage and goes up by one on each call,
            // whatever the operation or user.
            Assert.Equal(int.Parse((string)first["msg"]["errorMessage"]) + 1, int.Parse((string)second["msg"]["errorMessage"]));

            // An empty body is refused inside the msg object rather than by an HTTP error.
            Assert.Equal("Invalid XML request", (string)(await Post("CloudCompanyOperation", ""))["msg"]["errorMessage"]);
        }

        [Fact]
        public async Task LicenceUsageAndKeyAreAskedOfTheCommServeOrOfTheGlobalLicenceServer()
        {
            // Send is used because the answer is checked as raw text. By default the usage request
            // is handled by the CommServe for the calling admin.
            Assert.Contains("CommCellEntity handled for user admin (1)", await Send("GET", "GetCustomerLicenseUsage?ccguid=8F2C1A40-0001"));
            Assert.Contains("Licence key refused", await Send("POST", "MetallicLicenseKey", "{\"csGUID\":\"8F2C1A40-0001\"}"));

            CommServe.globalParams["globalLicenseServer"] = "1";
            // Once globalLicenseServer is set, the request goes through RemoteServersController,
            // which forwards it with no user, id 0 and the GetCustomerLicenseUsage name.
            Assert.Contains("CommCellEntity handled for user  (0) by GetCustomerLicenseUsage", await Send("GET", "GetCustomerLicenseUsage?ccguid=8F2C1A40-0001"));
            Assert.Contains("Licence key refused", await Send("POST", "MetallicLicenseKey", "{\"csGUID\":\"8F2C1A40-0001\"}"));
        }
    }
}
