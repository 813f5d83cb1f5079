/*
 * Exposes ServiceModelEx subscription management for IWorkflowServiceEvents. Its explicit
 * interface members forward to the base SubscriptionManager's Subscribe and Unsubscribe, which
 * keep each caller's callback per event operation.
 */
using System;
using System.ServiceModel;
using Interfaces;
using ServiceModelEx;

namespace Zensaro.WorkflowFramework
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall,IncludeExceptionDetailInFaults=true)]
    public class WorkflowSubscriptionService : SubscriptionManager<IWorkflowServiceEvents>, IWorkflowSubscriptionService
    {


        #region ISubscriptionService Members

        void ISubscriptionService.Subscribe(string eventOperation)
        {
            this.Subscribe(eventOperation);
        }

        void ISubscriptionService.Unsubscribe(string eventOperation)
        {
            this.Unsubscribe(eventOperation);
        }

        #endregion
    }
}
