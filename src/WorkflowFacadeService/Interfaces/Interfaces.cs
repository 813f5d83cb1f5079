/*
 * WCF contracts of the back end. IWorkflowFacade carries the client's requests.
 * IWorkflowServiceEvents is the set of one-way callbacks, and IWorkflowSubscriptionService takes
 * its Subscribe and Unsubscribe from ISubscriptionService, with IWorkflowServiceEvents as its
 * callback contract. Subscribers name events by the method names of IWorkflowServiceEvents.
 */
using System;
using System.ServiceModel;
using ServiceModelEx;

namespace Interfaces
{
    /// <summary>
    /// Workflow execution operations of the back end.
    /// </summary>
    [ServiceContract]
    public interface IWorkflowFacade
    {
        [OperationContract]
        void ExecuteWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource);

        /// <summary>
        /// The tests call this with an empty workflowID, and every running workflow of the
        /// application is then aborted.
        /// </summary>
        [OperationContract]
        void AbortWorkflow(String workflowID, String appID);

        [OperationContract]
        void ResumeWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource);

        [OperationContract]
        void RestartWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource);

        [OperationContract]
        void DeleteWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource);
    }

    /// <summary>
    /// Job and workflow events, published to the subscribers.
    /// </summary>
    [ServiceContract]
    public interface IWorkflowServiceEvents
    {
        /// <summary>
        /// These operations are one-way, so the publisher sends each event without waiting for a
        /// reply from the subscriber.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void JobStatusChanged(string appID, string workflowID, string jobID, string jobStatus);

        [OperationContract(IsOneWay = true)]
        void WorkflowStatusChanged(string appID, string workflowID, string workflowStatus, string message);

        [OperationContract(IsOneWay = true)]
        void StatusProgressMessage(string appID, string workflowID, string jobID, string jobStatus, string message);

        [OperationContract(IsOneWay = true)]
        void JobNeedsResources(string appID, string workflowID, string jobID, string jobStatus);
    }

    /// <summary>
    /// Subscription to the IWorkflowServiceEvents operations, which come back on the callback channel.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IWorkflowServiceEvents))]
    public interface IWorkflowSubscriptionService : ISubscriptionService
    {
    }
}
