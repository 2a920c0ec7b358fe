// Stand-in for the sync program (DataProtectionSyncRcm.exe) that the agent's sync job runs as
// "onpremtarget <source machine id> <disk id> <input file>". It reads the input file, appends what
// it was asked to do (its arguments and the input) as one JSON line to
// <SYNC_HANDLER_OUT>/DataProtectionSyncRcm.jsonl (default <temp>/sync-handler), and ends with the
// exit code that SYNC_HANDLER_EXIT_CODE names (default 0), so a run can see the failure path too.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyncHandler
{
    public static class DataProtectionSyncRcm
    {
        public static int Main(string[] args)
        {
            string outDir = Environment.GetEnvironmentVariable("SYNC_HANDLER_OUT") ?? Path.Combine(Path.GetTempPath(), "sync-handler");
            var note = new JObject
            {
                ["TimeUtc"] = DateTime.UtcNow,
                ["Args"] = new JArray(args),
                ["Input"] = JObject.Parse(File.ReadAllText(args[3])),
            };
            Directory.CreateDirectory(outDir);
            File.AppendAllText(Path.Combine(outDir, "DataProtectionSyncRcm.jsonl"), note.ToString(Formatting.None) + "\n");
            int exitCode = int.Parse(Environment.GetEnvironmentVariable("SYNC_HANDLER_EXIT_CODE") ?? "0");
            Console.WriteLine($"DataProtectionSyncRcm stand-in: {args[0]} {args[1]} {args[2]}: exit code {exitCode}");
            return exitCode;
        }
    }
}
