/*
 * Builds VM health messages for the reprotect agent and sends them to RCM through the
 * SendMonitoringMessage call on what the configurator's GetRcmCreds returns. A caller gets a
 * sender from the factory and calls ConstructHealthMessage, which serializes the message body and
 * stamps its properties. The caller then passes the result to Send. Send reads the activity and
 * client request ids back out of those properties, so it expects input built by
 * ConstructHealthMessage. The sender's fields are set once in the constructor and never changed.
 */
namespace RcmAgentCommonLib.Service
{
    using System;
    using System.Collections.Generic;
    using ClientLibHelpers;
    using RcmAgentCommonLib.Config;
    using RcmAgentCommonLib.Config.SerializedContracts;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmClientLib;
    using RcmContract;

    /// <summary>
    /// The constructor is internal, so this factory is the only way code outside the assembly gets
    /// a sender.
    /// </summary>
    public static class HealthMessageSenderFactory<TConfig, TLogContext, TSettings>
        where TConfig : ServiceConfigurationSettingsBase, new()
        where TLogContext : RcmAgentCommonLogContext, new()
        where TSettings : AgentSettingsBase
    {
        /// <summary>
        /// The sender of the agent's health messages. They go to RCM's SendMonitoringMessage; the
        /// event hubs that the settings name (SupportEventHubMessaging) are not a path taken here.
        /// </summary>
        public static HealthMessageSender<TConfig, TLogContext, TSettings> GetHealthMessageSender(
            IServiceProperties serviceProperties,
            ConfiguratorBase<TSettings, TConfig, TLogContext> configurator,
            RcmAgentCommonLogger<TLogContext> logger,
            TSettings agentSettings,
            string applianceId) =>
            new HealthMessageSender<TConfig, TLogContext, TSettings>(serviceProperties, configurator, logger, applianceId);
    }

    /// <summary>
    /// Builds an agent's VM health message and sends it through RCM.
    /// </summary>
    public class HealthMessageSender<TConfig, TLogContext, TSettings>
        where TConfig : ServiceConfigurationSettingsBase, new()
        where TLogContext : RcmAgentCommonLogContext, new()
        where TSettings : AgentSettingsBase
    {
        private readonly IServiceProperties serviceProperties;
        private readonly ConfiguratorBase<TSettings, TConfig, TLogContext> configurator;
        private readonly RcmAgentCommonLogger<TLogContext> logger;
        /// <summary>
        /// Sent as the x-ms-agent-machine-id header with every message.
        /// </summary>
        private readonly string applianceId;

        internal HealthMessageSender(
            IServiceProperties serviceProperties,
            ConfiguratorBase<TSettings, TConfig, TLogContext> configurator,
            RcmAgentCommonLogger<TLogContext> logger,
            string applianceId)
        {
            this.serviceProperties = serviceProperties;
            this.configurator = configurator;
            this.logger = logger;
            this.applianceId = applianceId;
        }

        /// <summary>
        /// The message, with the properties that name its source, type, context and the ids of
        /// the current log context.
        /// </summary>
        public SendMonitoringMessageInput ConstructHealthMessage<TMessage>(TMessage message, string sourceMachineId, string messageContext)
        {
            // Only the ReprotectAgent source is accepted, because the MessageType property below
            // is fixed to ReprotectAgentAzureToOnPremVmHealth. Any other component name throws
            // before a message is built.
            MonitoringMsgEnum.MonitoringMessageSource source = this.serviceProperties.ComponentName.ToMonitoringMsgSource();
            if (source != MonitoringMsgEnum.MonitoringMessageSource.ReprotectAgent)
            {
                throw new NotImplementedException("Forgot to add the VM health message type of '" + source + "'.");
            }

            // The current log context's client request id and activity id are copied into the
            // properties so that Send can use them as the operation context of the RCM call.
            TLogContext logContext = this.logger.GetLogContext();
            return new SendMonitoringMessageInput
            {
                SourceMachineId = sourceMachineId,
                MessageBody = message.JsonSerialize(),
                MessageProperties = new Dictionary<string, string>
                {
                    { MonitoringMsgEnum.MonitoringMessageProperty.MessageSource.ToString(), source.ToString() },
                    { MonitoringMsgEnum.MonitoringMessageProperty.MessageType.ToString(), MonitoringMsgEnum.MessageType.ReprotectAgentAzureToOnPremVmHealth.ToString() },
                    { MonitoringMsgEnum.MonitoringMessageProperty.MessageContext.ToString(), messageContext },
                    { MonitoringMsgEnum.MonitoringMessageProperty.ClientRequestId.ToString(), logContext.ClientRequestId },
                    { MonitoringMsgEnum.MonitoringMessageProperty.ActivityId.ToString(), logContext.ActivityId.ToString() },
                },
            };
        }

        /// <summary>
        /// The input must hold the ActivityId and ClientRequestId properties. If either key is
        /// missing, the dictionary indexer throws KeyNotFoundException and nothing is sent.
        /// </summary>
        public void Send(SendMonitoringMessageInput input)
        {
            // GetRcmCreds is called on every send instead of being held by the sender. The
            // component name goes out both as the x-ms-agent-component-id header and, through its
            // monitoring source, as the MessageSource property.
            this.configurator.GetRcmCreds().SendMonitoringMessage(
                input,
                new ClientOperationContext
                {
                    ActivityId = input.MessageProperties[MonitoringMsgEnum.MonitoringMessageProperty.ActivityId.ToString()],
                    ClientRequestId = input.MessageProperties[MonitoringMsgEnum.MonitoringMessageProperty.ClientRequestId.ToString()],
                    UserHeaders = new Dictionary<string, string>
                    {
                        { "x-ms-agent-machine-id", this.applianceId },
                        { "x-ms-agent-component-id", this.serviceProperties.ComponentName },
                    },
                });
        }
    }
}
