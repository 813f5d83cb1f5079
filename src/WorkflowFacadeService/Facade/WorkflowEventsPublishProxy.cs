/*
 * Sends workflow and job events to a remote IWorkflowServiceEvents endpoint over WCF. Each of the
 * four operations passes its arguments unchanged to the channel that ClientBase builds from the
 * endpoint or binding chosen by the constructor. WorkflowFacadeService keeps one instance and
 * calls it from its manager event handlers. Failures here reach that caller as exceptions, and it
 * logs them and carries on.
 */
using System;
using System.ServiceModel;
using Interfaces;

namespace Zensaro.WorkflowFramework
{
    public class WorkflowEventsPublishProxy : ClientBase<IWorkflowServiceEvents>, IWorkflowServiceEvents
    {
        /// <summary>
        /// Takes the client endpoint for IWorkflowServiceEvents from the application configuration.
        /// </summary>
        public WorkflowEventsPublishProxy() { }

        public WorkflowEventsPublishProxy(string endpointName)
            : base(endpointName) { }

        public WorkflowEventsPublishProxy(System.ServiceModel.Channels.Binding binding, EndpointAddress endpointAddress)
            : base(binding, endpointAddress)
        {
        }

        public WorkflowEventsPublishProxy(string endpointName, string remoteAddress)
            : base(endpointName, remoteAddress) { }

        public WorkflowEventsPublishProxy(string endpointName, EndpointAddress remoteAddress)
            : base(endpointName, remoteAddress) { }

        /// <summary>
        /// job status changed
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="jobID"></param>
        /// <param name="jobStatus"></param>
        public void JobStatusChanged(string appID, String workflowID,String jobID, string jobStatus)
        {
            // ClientBase opens the channel on first use. Any communication or fault exception is
            // not caught here and goes straight back to the caller.
            Channel.JobStatusChanged(appID, workflowID,jobID, jobStatus);
        }

        /// <summary>
        /// workflow status changed
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="workflowStatus"></param>
        public void WorkflowStatusChanged(string appID, String workflowID, string workflowStatus, string message )
        {
            // The message argument carries the workflow status description. WorkflowFacadeService
            // fills it from Status.StatusDescription.
            Channel.WorkflowStatusChanged(appID, workflowID, workflowStatus, message);
        }

        /// <summary>
        /// send status progress message
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="jobID"></param>
        /// <param name="jobStatus"></param>
        /// <param name="message"></param>
        public void StatusProgressMessage(string appID, String workflowID, String jobID,string jobStatus, string message)
        {
            Channel.StatusProgressMessage(appID, workflowID, jobID, jobStatus, message);
        }

        /// <summary>
        /// JobNeedsResources
        /// </summary>
        /// <param name="appID"></param>
        /// <param name="workflowID"></param>
        /// <param name="jobID"></param>
        /// <param name="jobStatus"></param>
        public void JobNeedsResources(string appID, string workflowID, string jobID, string jobStatus)
        {
            // Argument order is appID, workflowID, jobID, jobStatus, the same as JobStatusChanged.
            Channel.JobNeedsResources(appID, workflowID, jobID, jobStatus);
        }
    }
}
