namespace RcmAgentCommonLib.Utilities.ProcessMgmt
{
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// The programs that the agent's tasks run, by the moniker of each task.
    /// </summary>
    public sealed class ProcessCollectionSingleton
    {
        public static readonly ProcessCollectionSingleton Instance = new ProcessCollectionSingleton();

        private readonly Dictionary<string, Process> processes = new Dictionary<string, Process>();

        private ProcessCollectionSingleton()
        {
        }

        /// <summary>
        /// Starts the program under the moniker.
        /// </summary>
        public Process Start(string moniker, ProcessStartInfo startInfo)
        {
            lock (this.processes)
            {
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
