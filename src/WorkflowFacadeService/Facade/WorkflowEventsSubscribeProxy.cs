/*
 * Lets a client register and cancel its interest in workflow events through a duplex WCF channel.
 * Every constructor takes an InstanceContext that wraps the client's callback object. The service
 * side uses that object to deliver events after Subscribe. Calling Unsubscribe with the same
 * operation name stops that delivery.
 */
using System;
using Interfaces;
using ServiceModelEx;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Zensaro.WorkflowFramework
{
    public class WorkflowEventsSubscribeProxy : DuplexClientBase<IWorkflowSubscriptionService>, IWorkflowSubscriptionService
    {

        public WorkflowEventsSubscribeProxy(InstanceContext inputInstance)
            : base(inputInstance)
        { }

        public WorkflowEventsSubscribeProxy(InstanceContext inputInstance, string endpointConfigurationName)
            : base(inputInstance, endpointConfigurationName) { }

        public WorkflowEventsSubscribeProxy(InstanceContext inputInstance, string endpointConfigurationName, string remoteAddress)
            : base(inputInstance, endpointConfigurationName, remoteAddress) { }

        public WorkflowEventsSubscribeProxy(InstanceContext inputInstance, string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(inputInstance, endpointConfigurationName, remoteAddress) { }

        public WorkflowEventsSubscribeProxy(InstanceContext inputInstance, Binding binding, EndpointAddress remoteAddress)
            : base(inputInstance, binding, remoteAddress) { }

        #region ISubscriptionService Members

        public void Subscribe(string eventOperation)
        {
            // eventOperation names the event operation to receive. It is passed on unchanged.
            Channel.Subscribe(eventOperation);
        }

        public void Unsubscribe(string eventOperation)
        {
            Channel.Unsubscribe(eventOperation);
        }

        #endregion
    }
}
