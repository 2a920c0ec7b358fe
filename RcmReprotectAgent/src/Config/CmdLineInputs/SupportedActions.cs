using RcmAgentCommonLib.Config.CmdLineInputs;



namespace RcmReprotectAgent.Config.CmdLineInputs

{
    /// <summary>

    /// All the actions supported by the RcmReprotectAgent exe.

    /// </summary>

    public enum SupportedActions

    {

        /// <summary>The default action. Runs as console application</summary>

        runinteractive,



        /// <summary>In-service install.</summary>

        install,



        /// <summary>During Protect/Reprotect. </summary>

        configure,



        /// <summary>Registers the Agent with the RCM.</summary>

        register,



        /// <summary>Starts the agent as a Windows Service.</summary>

        start,



        /// <summary>Stops the agent Windows Service.</summary>

        stop,



        /// <summary>During PS update always.</summary>

        updatewebproxy,



        /// <summary>during Propagation.</summary>

        testrcmconnection,



        /// <summary>Unregisters the Agent from the RCM.</summary>

        unregister,



        /// <summary>Performs various cleanup and campaign duties.</summary>

        unconfigure,



        /// <summary>During PS Backup/Restore and Uninstall.</summary>

        uninstall,



        /// <summary>Mark all disks for resync.</summary>

        setresyncrequiredforallreplications

    }

}
