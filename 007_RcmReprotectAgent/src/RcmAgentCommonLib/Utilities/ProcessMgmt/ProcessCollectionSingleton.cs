namespace RcmAgentCommonLib.Utilities.ProcessMgmt
{
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// The programs that the agent's tasks run, by the moniker of each task. It bounds how many run
    /// at once: a program past the bound is not started.
    /// </summary>
    public sealed class ProcessCollectionSingleton
    {
        public static readonly ProcessCollectionSingleton Instance = new ProcessCollectionSingleton();

        private readonly Dictionary<string, Process> processes = new Dictionary<string, Process>();

        private ProcessCollectionSingleton()
        {
        }

        /// <summary>
        /// Starts the program under the moniker; null when maxProcesses programs already run.
        /// </summary>
        public Process Start(string moniker, ProcessStartInfo startInfo, int maxProcesses)
        {
            lock (this.processes)
            {
                if (this.processes.Count >= maxProcesses)
                {
                    return null;
                }

                Process process = Process.Start(startInfo);
                this.processes.Add(moniker, process);
                return process;
            }
        }

        public void Remove(string moniker)
        {
            lock (this.processes)
            {
                this.processes.Remove(moniker);
            }
        }
    }
}
