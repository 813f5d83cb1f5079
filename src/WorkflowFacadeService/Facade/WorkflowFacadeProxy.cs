/*
 * Client-side WCF proxy for IWorkflowFacade, used to ask the facade service to execute, resume,
 * restart, delete or abort workflows. Each method forwards its arguments unchanged to the channel
 * that ClientBase opens for the endpoint chosen by the constructor. When WorkflowFacadeService
 * serves these calls, it only queues a workflow manager. The calls therefore come back once the
 * request is queued, not when the workflow finishes.
 */
using System;
using System.ServiceModel;
using Interfaces;

namespace Zensaro.WorkflowFramework
{
    public class WorkflowFacadeProxy : ClientBase<IWorkflowFacade>, IWorkflowFacade 
    {
        /// <summary>
        /// Uses the client endpoint configured for IWorkflowFacade.
        /// </summary>
        public WorkflowFacadeProxy() { }

        public WorkflowFacadeProxy(string endpointName)
            : base(endpointName) { }

        public WorkflowFacadeProxy(System.ServiceModel.Channels.Binding binding, EndpointAddress endpointAddress)
            : base(binding, endpointAddress)
        {
        }

        /// <summary>
        /// executeWorkflow
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="workflowScriptSource"></param>
        public void ExecuteWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            // Here workflowID comes first and appID second, unlike the appID-first order of the
            // event proxies. The contract order must be kept.
            Channel.ExecuteWorkflow(workflowID, appID, dataAccessType,
                                      workflowScriptSource);
        }

        /// <summary>
        /// abortWorkflow
        /// </summary>
        /// <param name="workflowID"></param>
        public void AbortWorkflow(String workflowID, String appID)
        {
            // An empty or null workflowID makes WorkflowFacadeService abort every workflow it
            // holds for appID.
            Channel.AbortWorkflow(workflowID, appID);
        }

        /// <summary>
        /// resumeWorkflow
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="workflowScriptSource"></param>
        public void ResumeWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            Channel.ResumeWorkflow(workflowID, appID, dataAccessType,
                                      workflowScriptSource);
        }

        /// <summary>
        /// restartWorkflow
        /// </summary>
        /// <param name="workflowID"></param>
        public void RestartWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            Channel.RestartWorkflow(workflowID, appID, dataAccessType, workflowScriptSource);
        }

        /// <summary>
        /// deleteWorkflow
        /// </summary>
        /// <param name="workflowID"></param>
        public void DeleteWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            Channel.DeleteWorkflow(workflowID, appID, dataAccessType, workflowScriptSource);
        }
 
    }
}
