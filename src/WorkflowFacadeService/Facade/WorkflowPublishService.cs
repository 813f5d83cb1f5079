/*
 * Receives the workflow and job events sent through WorkflowEventsPublishProxy. Each one goes to
 * FireEvent from the ServiceModelEx PublishService base, which delivers it to clients subscribed
 * through WorkflowSubscriptionService. PerCall gives each published event a fresh service
 * instance.
 */
using Interfaces;
using ServiceModelEx;
using System.ServiceModel;

namespace Zensaro.WorkflowFramework
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall,IncludeExceptionDetailInFaults=true)]
    public class WorkflowPublishService : PublishService<IWorkflowServiceEvents>, IWorkflowServiceEvents
    {
        #region IWorkflowServiceEvents Members

        public void JobStatusChanged(string appID, string workflowID, string jobID, string jobStatus)
        {
            // Arguments go to FireEvent in the same order as the contract operation.
            FireEvent(appID, workflowID, jobID, jobStatus);
        }

        public void WorkflowStatusChanged(string appID, string workflowID, string workflowStatus, string message)
        {
            FireEvent(appID, workflowID, workflowStatus, message);
        }

        

        public void StatusProgressMessage(string appID, string workflowID, string jobID,string jobStatus, string message)
        {
            // The five arguments are passed on unchanged.
            FireEvent(appID, workflowID, jobID, jobStatus, message);
        }

        public void JobNeedsResources(string appID, string workflowID, string jobID, string jobStatus)
        {
            FireEvent(appID, workflowID, jobID, jobStatus);
        }

        #endregion
    }
}
