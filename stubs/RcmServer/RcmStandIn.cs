// Stand-in for the replication control service (RCM): answers the agent and gateway API calls
// that the client library makes, on http://127.0.0.1:<port>/, from a JSON data file. It keeps
// registrations and job status in memory (and writes them to <outDir>/state.json), and appends
// every call it only has to take note of as one JSON line to <outDir>/<Operation>.jsonl.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace RcmServer
{
    public class RcmStandIn
    {
        private static readonly string[] NotedCalls =
        {
            "AzureToOnPremSetResyncRequired", "AzureToOnPremRenewReprotectAgentDiffSyncLogCtrSasUri", "CompleteResync",
            "SetResyncRequired", "cbtcompleteinitialreplication", "cbtsetresyncrequired", "cbtcompleteresync", "cbtresumecompleted", "SendMonitoringMessage"
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly string outDir;
        private readonly Dictionary<string, Dictionary<string, JToken>> state;

        private RcmStandIn(int port, string dataFile, string outDir)
        {
            this.data = JObject.Parse(File.ReadAllText(dataFile));
            this.outDir = outDir;
            Directory.CreateDirectory(outDir);
            this.state = new[] { "Agents", "GatewayServices", "Jobs" }.ToDictionary(
                kind => kind,
                kind => (this.data[kind] as JArray ?? new JArray()).ToDictionary(item => (string)item["Id"], item => item));
            this.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>Usage: RcmServer.exe &lt;port&gt; &lt;data file&gt; &lt;out folder&gt;</summary>
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine($"RCM stand-in listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static RcmStandIn Start(int port, string dataFile, string outDir)
        {
            var server = new RcmStandIn(port, dataFile, outDir);
            server.listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Stop() => this.listener.Close();

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    this.Answer(context);
                }
                catch (Exception exception)
                {
                    this.Error(context, 400, "BadRequest", exception.Message);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            JToken input = body.Length == 0 ? null : JToken.Parse(body);
            // Path is /<api>/<route>, e.g. /rcmagentapi/GetReprotectAgentSettings or
            // /rcmgatewayapi/jobid/{jobId}/consumerid/{consumerId}/getjobdetails.
            string[] route = request.Url.AbsolutePath.Trim('/').Split('/').Skip(1).ToArray();
            string operation = route.Last();
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            switch (operation)
            {
                case "RegisterReprotectAgent":
                    this.Register(context, "Agents", input);
                    break;
                case "registergatewayservice":
                    this.Register(context, "GatewayServices", input);
                    break;
                case "ModifyReprotectAgent":
                    this.Change(context, "Agents", (string)input["Id"], input);
                    break;
                case "UnregisterReprotectAgent":
                    this.Change(context, "Agents", (string)input, null);
                    break;
                case "unregistergatewayservice":
                    this.Change(context, "GatewayServices", route[1], null);
                    break;
                case "updatejobstatus":
                    this.state["Jobs"][(string)input["Id"]] = input;
                    this.Reply(context, 200, null);
                    break;
                case "getgatewayservice":
                    this.Get(context, "GatewayServices", route[1]);
                    break;
                case "getjobdetails":
                    this.Get(context, "Jobs", route[1]);
                    break;
                case "getgatewayservices":
                    this.Reply(context, 200, new JArray(this.state["GatewayServices"].Values));
                    break;
                case "GetReprotectAgentSettings":
                    this.Reply(context, 200, this.data["ReprotectAgentSettings"]);
                    break;
                case "GetReplicationPairDetails":
                    this.Reply(context, 200, this.data["ReplicationPairDetails"] ?? new JObject());
                    break;
                case "AzureToOnPremSetResyncRequired" when this.IsOtherSession(input):
                    this.Error(context, 409, "RcmResyncRequestIgnoredSessionIdMismatch", "The replication session has changed.");
                    break;
                default:
                    if (!NotedCalls.Contains(operation))
                    {
                        this.Error(context, 404, "OperationNotSupported", $"The stand-in does not answer '{operation}'.");
                        break;
                    }

                    var note = new JObject
                    {
                        ["TimeUtc"] = DateTime.UtcNow,
                        ["Headers"] = new JObject(request.Headers.AllKeys
                            .Where(h => h.StartsWith("x-ms-") || h == "Authorization")
                            .Select(h => new JProperty(h, request.Headers[h]))),
                        ["Body"] = input
                    };
                    File.AppendAllText(Path.Combine(this.outDir, operation + ".jsonl"), note.ToString(Formatting.None) + "\n");
                    this.Reply(context, 200, null);
                    break;
            }
        }

        private void Register(HttpListenerContext context, string kind, JToken input)
        {
            string id = (string)input["Id"];
            if (this.state[kind].ContainsKey(id))
            {
                this.Error(context, 409, "ApplianceComponentAlreadyRegistered", $"'{id}' is already registered.");
                return;
            }

            this.state[kind][id] = input;
            this.Reply(context, 200, null);
        }

        /// <summary>Replaces (or with null removes) a registration that must exist.</summary>
        private void Change(HttpListenerContext context, string kind, string id, JToken input)
        {
            if (!this.state[kind].ContainsKey(id))
            {
                this.Error(context, 404, "ApplianceComponentNotRegistered", $"'{id}' is not registered.");
                return;
            }

            if (input == null)
            {
                this.state[kind].Remove(id);
            }
            else
            {
                this.state[kind][id] = input;
            }

            this.Reply(context, 200, null);
        }

        private void Get(HttpListenerContext context, string kind, string id)
        {
            if (this.state[kind].TryGetValue(id, out JToken item))
            {
                this.Reply(context, 200, item);
            }
            else
            {
                this.Error(context, 404, kind == "Jobs" ? "JobNotFound" : "ApplianceComponentNotRegistered", $"'{id}' is not known.");
            }
        }

        /// <summary>
        /// True when a served drain action of the request's replication pair holds another session.
        /// </summary>
        private bool IsOtherSession(JToken input) =>
            this.data.SelectTokens("ReprotectAgentSettings.ReplicationSettings.*.RcmReplicationPairActions[*].InputPayload")
                .Select(payload => JObject.Parse((string)payload))
                .Any(payload => (string)payload["ReplicationPairId"] == (string)input["ReplicationPairId"]
                    && (string)payload["ReplicationSessionId"] != (string)input["ReplicationSessionId"]);

        /// <summary>The error body is an RcmError in JSON.</summary>
        private void Error(HttpListenerContext context, int status, string errorCode, string message)
        {
            this.Reply(context, status, new JObject
            {
                ["ErrorCode"] = errorCode,
                ["Message"] = message,
                ["PossibleCauses"] = "Answered by the RCM stand-in.",
                ["RecommendedAction"] = "Check the call against the stand-in's data.",
                ["ActivityId"] = context.Request.Headers["x-ms-activity-id"],
                ["ErrorSeverity"] = "Error",
                ["IsRetryableError"] = false
            });
        }

        private void Reply(HttpListenerContext context, int status, JToken output)
        {
            File.WriteAllText(Path.Combine(this.outDir, "state.json"), JsonConvert.SerializeObject(this.state, Formatting.Indented));
            context.Response.StatusCode = status;
            byte[] bytes = output == null ? new byte[0] : Encoding.UTF8.GetBytes(output.ToString(Formatting.None));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
