// Stand-in for the analytics (search) engine: searches the documents of the CommServe stand-in's
// data file and answers in the engine's grouped JSON, one group a data source.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CommServeHost;
using DM2ContentIndexingMsg;
using Newtonsoft.Json.Linq;

namespace com.pelvevel.biz.sea
{
    public class DCubeSearch
    {
        public enum DCubeSearchType
        {
            DCUBE_API_BASED_QUERY
        }

        public DCubeSearch getInstance(DCubeSearchType type)
        {
            return this;
        }

        // query: wt=json&q=TEXT[ AND COMMSERVER_GUID IN ('guid',...)]&fq=data_source:"ID" OR data_source:"ID"
        public Error PerformSearch(int userId, int federationId, string handlerName, string query, string postData, ref string response)
        {
            var args = new Dictionary<string, string>();
            foreach (string pair in query.Split('&'))
            {
                string[] nameValue = pair.Split('=', 2);
                args[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : string.Empty;
            }

            string q = args.GetValueOrDefault("q", "*");
            List<string> guids = null;
            int limit = q.IndexOf(" AND COMMSERVER_GUID IN (", StringComparison.Ordinal);
            if (limit >= 0)
            {
                guids = Regex.Matches(q.Substring(limit), "'([^']*)'").Select(m => m.Groups[1].Value).ToList();
                q = q.Substring(0, limit);
            }

            var groups = new JArray();
            foreach (var dataSource in CommServe.Current.dataSources.Where(d => d.federationId == federationId && d.datasourceId > 0))
            {
                if (args.TryGetValue("fq", out string fq) && !fq.Contains($"data_source:\"{dataSource.datasourceId}\""))
                    continue;

                var docs = CommServe.Current.documents.Where(d => (int)d["data_source"] == dataSource.datasourceId
                    && (guids == null || guids.Contains((string)d["COMMSERVER_GUID"]))
                    && (q == "*" || d.Properties().Any(p => p.Value.ToString().Contains(q, StringComparison.OrdinalIgnoreCase))));
                groups.Add(new JObject
                {
                    ["groupValue"] = dataSource.datasourceId.ToString(),
                    ["doclist"] = new JObject { ["docs"] = new JArray(docs.Select(d => d.DeepClone())) }
                });
            }

            response = new JObject { ["grouped"] = new JObject { ["data_source"] = new JObject { ["groups"] = groups } } }.ToString();
            return new Error();
        }
    }
}
