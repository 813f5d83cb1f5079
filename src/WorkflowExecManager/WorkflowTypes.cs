using System;
using System.Configuration;

namespace WorkflowExecManager
{
    /// <summary>
    /// Members go to subscribers and to job_status by name; renaming one changes the stored strings
    /// that Resume and clients compare with.
    /// </summary>
    public enum ExecutionStatus { Queued, Running, Completed, Failed, Aborted, AbortCompleted }

    /// <summary>
    /// What a WorkflowExecutionManager does with its workflow.
    /// </summary>
    public enum WorkflowMethod { Execute, Resume, Restart, Delete }

    /// <summary>
    /// Status of a workflow or a job, with why it came to be.
    /// </summary>
    public class Status
    {
        public Status(ExecutionStatus statusValue, string statusDescription)
        {
            StatusValue = statusValue;
            StatusDescription = statusDescription;
        }

        /// <summary>
        /// Private setters: a Status does not change once built.
        /// </summary>
        public ExecutionStatus StatusValue { get; private set; }
        public string StatusDescription { get; private set; }
    }

    public class WorkflowEventArgs : EventArgs
    {
        public string AppID { get; set; }
        public string WorkflowID { get; set; }
        public Status Status { get; set; }
    }

    /// <summary>
    /// Derives so job events also carry the app and workflow IDs.
    /// </summary>
    public class JobEventArgs : WorkflowEventArgs
    {
        public string JobID { get; set; }
    }

    /// <summary>
    /// A line that a job wrote.
    /// </summary>
    public class Message
    {
        public string Content { get; set; }
    }

    public delegate void JobStatusChangedHandler(object sender, JobEventArgs jobEventArgs);
    public delegate void WorkflowStatusChangedHandler(object sender, WorkflowEventArgs workflowEventArgs);
    public delegate void StatusProgressMessageHandler(object sender, JobEventArgs jobEventArgs, Message message);
    public delegate void JobNeedsResourcesHandler(object sender, JobEventArgs jobEventArgs);

    /// <summary>
    /// How many workflows run at once: the ConcurrencyLimit setting of the host.
    /// </summary>
    public static class WorkflowConcurrency
    {
        /// <summary>
        /// Parsed on first use of the class; a missing or non-numeric setting throws, wrapped in
        /// TypeInitializationException.
        /// </summary>
        public static int m_concurrencyLimit = int.Parse(ConfigurationManager.AppSettings["ConcurrencyLimit"]);
    }

    /// <summary>
    /// A queued or running workflow, as the facade keeps it.
    /// </summary>
    public interface IWorkflowExecutionManager
    {
        event JobStatusChangedHandler JobStatusChanged;
        event WorkflowStatusChangedHandler WorkflowStatusChanged;
        event StatusProgressMessageHandler StatusProgressMessage;

        string GetAppID();
        string GetWorkflowID();
        void AbortWorkflow();
    }
}
