// Stand-in for the analytics (search) engine: searches the documents of the CommServe stand-in's
// data file and answers in the engine's grouped JSON, one group a data source.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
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

        // query: wt=json&q=QUERY&fq=data_source:"ID" OR data_source:"ID", names and values URL-encoded.
        // QUERY: words (a document matches a word that one of its values holds), * (any document),
        // COMMSERVER_GUID IN ('guid',...), AND, OR (AND binds first) and parentheses.
        public Error PerformSearch(int userId, int federationId, string handlerName, string query, string postData, ref string response)
        {
            var args = new Dictionary<string, string>();
            foreach (string pair in query.Split('&'))
            {
                string[] nameValue = pair.Split('=', 2);
                args[WebUtility.UrlDecode(nameValue[0])] = nameValue.Length > 1 ? WebUtility.UrlDecode(nameValue[1]) : string.Empty;
            }

            var tokens = Regex.Matches(args.GetValueOrDefault("q", "*"), @"COMMSERVER_GUID IN \([^)]*\)|[()]|[^\s()]+").Select(m => m.Value).ToList();
            int next = 0;
            Func<JObject, bool> matches = ParseOr(tokens, ref next);

            var groups = new JArray();
            foreach (var dataSource in CommServe.Current.dataSources.Where(d => d.federationId == federationId && d.datasourceId > 0))
            {
                if (args.TryGetValue("fq", out string fq) && !fq.Contains($"data_source:\"{dataSource.datasourceId}\""))
                    continue;

                var docs = CommServe.Current.documents.Where(d => (int)d["data_source"] == dataSource.datasourceId
                    && matches(d));
                groups.Add(new JObject
                {
                    ["groupValue"] = dataSource.datasourceId.ToString(),
                    ["doclist"] = new JObject { ["docs"] = new JArray(docs.Select(d => d.DeepClone())) }
                });
            }

            response = new JObject { ["grouped"] = new JObject { ["data_source"] = new JObject { ["groups"] = groups } } }.ToString();
            return new Error();
        }

        private static Func<JObject, bool> ParseOr(List<string> tokens, ref int next)
        {
            Func<JObject, bool> any = ParseAnd(tokens, ref next);
            while (next < tokens.Count && tokens[next] == "OR")
            {
                next++;
                Func<JObject, bool> left = any, right = ParseAnd(tokens, ref next);
                any = d => left(d) || right(d);
            }
            return any;
        }

        private static Func<JObject, bool> ParseAnd(List<string> tokens, ref int next)
        {
            Func<JObject, bool> all = d => true;
            while (next < tokens.Count && tokens[next] != "OR" && tokens[next] != ")")
            {
                string token = tokens[next++];
                Func<JObject, bool> left = all, term;
                if (token == "AND")
                    continue;
                if (token == "(")
                {
                    term = ParseOr(tokens, ref next);
                    next++;
                }
                else if (token.StartsWith("COMMSERVER_GUID IN (", StringComparison.Ordinal))
                {
                    var guids = Regex.Matches(token, "'([^']*)'").Select(m => m.Groups[1].Value).ToList();
                    term = d => guids.Contains((string)d["COMMSERVER_GUID"]);
                }
                else
                    term = d => token == "*" || d.Properties().Any(p => p.Value.ToString().Contains(token, StringComparison.OrdinalIgnoreCase));
                all = d => left(d) && term(d);
            }
            return all;
        }
    }
}
