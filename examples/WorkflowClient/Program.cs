/*
 * A command-line client that subscribes to the back end's four events, sends one workflow request
 * through the facade, prints every event it receives, and then blocks until the named workflow
 * reports a status other than Running. Main and the WorkflowStatusChanged callback share
 * m_workflowID and m_finished. Main sets the ID before it sends the request and then waits on the
 * event, which the callback signals. Subscribing comes before the request, so the workflow's first
 * events reach the client.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Interfaces;
using Zensaro.WorkflowFramework;

namespace WorkflowClient
{
    /// <summary>
    /// Example front end: WorkflowClient execute|resume|restart|delete|abort appID workflowID [script.xml]
    /// </summary>
    public class Program : IWorkflowServiceEvents
    {
        /// <summary>
        /// Main waits on this event. It is set by WorkflowStatusChanged when the workflow ends, or
        /// at once for an abort, which has no end event to wait for.
        /// </summary>
        private static readonly ManualResetEvent m_finished = new ManualResetEvent(false);
        private static string m_workflowID;

        public static void Main(string[] args)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            // The new Program instance receives the callbacks. The statics let it and Main share
            // state.
            var events = new WorkflowEventsSubscribeProxy(new InstanceContext(new Program()), binding,
                new EndpointAddress("net.tcp://localhost:8733/WorkflowSubscription"));
            // These names must match the IWorkflowServiceEvents method names, because
            // subscriptions are kept per operation name.
            foreach (string operation in new[] { "JobStatusChanged", "WorkflowStatusChanged", "StatusProgressMessage", "JobNeedsResources" })
            {
                events.Subscribe(operation);
            }
            var facade = new WorkflowFacadeProxy(binding, new EndpointAddress("net.tcp://localhost:8731/WorkflowFacade"));
            // Arguments 1 and 2 are required. With no script file the script is the empty string,
            // which is enough for delete.
            string appID = args[1], workflowID = m_workflowID = args[2], script = args.Length > 3 ? File.ReadAllText(args[3]) : "";
            switch (args[0])
            {
                case "execute": facade.ExecuteWorkflow(workflowID, appID, "DB", script); break;
                case "resume": facade.ResumeWorkflow(workflowID, appID, "DB", script); break;
                case "restart": facade.RestartWorkflow(workflowID, appID, "DB", script); break;
                case "delete": facade.DeleteWorkflow(workflowID, appID, "DB", script); break;
                // Any verb besides the four above aborts. The event is set straight away, so Main
                // does not wait for an end event.
                default: facade.AbortWorkflow(workflowID, appID); m_finished.Set(); break;
            }
            m_finished.WaitOne();
            facade.Close();
            // Mono does not finish closing a duplex net.tcp session; the back end drops a subscriber that has gone.
            events.Abort();
        }

        public void JobStatusChanged(string appID, string workflowID, string jobID, string jobStatus)
        {
            Console.WriteLine("{0}/{1} job {2}: {3}", appID, workflowID, jobID, jobStatus);
        }

        public void WorkflowStatusChanged(string appID, string workflowID, string workflowStatus, string message)
        {
            Console.WriteLine("{0}/{1} workflow: {2} {3}", appID, workflowID, workflowStatus, message);
            // Events of other workflows are printed but do not end the wait. Completed, Failed,
            // Aborted or AbortCompleted all end it.
            if (workflowID == m_workflowID && workflowStatus != "Running")
            {
                m_finished.Set();
            }
        }

        public void StatusProgressMessage(string appID, string workflowID, string jobID, string jobStatus, string message)
        {
            Console.WriteLine("{0}/{1} job {2} says: {3}", appID, workflowID, jobID, message);
        }

        public void JobNeedsResources(string appID, string workflowID, string jobID, string jobStatus)
        {
            Console.WriteLine("{0}/{1} job {2} needs resources: {3}", appID, workflowID, jobID, jobStatus);
        }
    }
}
