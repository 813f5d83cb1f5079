/*
 * Hosts the workflow facade. Each execute, resume, restart or delete request becomes a
 * WorkflowExecutionManager, which is appended to a shared list and started on its own thread once
 * the concurrency limit allows. The list holds both queued and running managers and is guarded by
 * locking on itself. m_WorkflowsInProgress counts the running ones. Managers report back through
 * four events. The handlers relay these to subscribers through a WorkflowEventsPublishProxy. A
 * finishing workflow status frees a slot, removes the manager and tries to launch the next queued
 * one. Because the service is a WCF singleton, every client call shares this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Interfaces;
using WorkflowExecManager;
using System.Collections.Specialized;
using Utilities;
using DBWorkflowDataAccess;
using Zensaro.Core.Common;
using DIContainer;
using System.Reflection;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Enables client access to the workflow execution mechanism --
    /// the operations embodied by IWorkflowFacade.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class WorkflowFacadeService : IWorkflowFacade, IDisposable
    {
        /// <summary>
        /// list of active Workflows
        /// </summary>
        private List<IWorkflowExecutionManager> m_workflowExecManagerList;
        private bool m_disposed;
        /// <summary>
        /// Relay for manager events. It is null after Dispose, and from then on the handlers drop
        /// events.
        /// </summary>
        private WorkflowEventsPublishProxy m_proxy;
        /// <summary>
        /// Changed only under the list lock: incremented in CheckAndLaunchFromQueue and decremented
        /// on a finishing status. It can be lower than the list count, because queued managers also
        /// sit in the list.
        /// </summary>
        private int m_WorkflowsInProgress;  // Count of workflows currently being executed        
        /// <summary>
        /// Upper bound on m_WorkflowsInProgress. It starts from
        /// WorkflowConcurrency.m_concurrencyLimit and can be replaced through SetLimit.
        /// </summary>
        public int m_ConcurrentWorkflowsLimit;      // Current limit on concurrent workflow execution. 
        private ILogger m_Logger;

        /// <summary>
        /// create instance of WorkflowFacadeService
        /// </summary>
        public WorkflowFacadeService()
        {
            this.m_workflowExecManagerList = new List<IWorkflowExecutionManager>();
            this.m_disposed = false;
            // ClientBase does not open a connection here. The first relayed event opens it.
            m_proxy = new WorkflowEventsPublishProxy();

            m_WorkflowsInProgress = 0;
            m_ConcurrentWorkflowsLimit = WorkflowConcurrency.m_concurrencyLimit;
            m_Logger = DIContainer.Resolve<ILogger>(IxmelorResource.TextLoggerKey);
        }

        /// <summary>
        /// Only stores the new bound and launches nothing. A raised limit therefore first takes
        /// effect at the next AddToQueue or RemoveFromQueue. The write is not done under the list
        /// lock.
        /// </summary>
        public void SetLimit(int limit)
        {
            m_ConcurrentWorkflowsLimit = limit;
        }

        /// <summary>
        /// Closes the proxy when Dispose never ran. Dispose nulls m_proxy, so afterwards this is
        /// skipped.
        /// </summary>
        ~WorkflowFacadeService()
        {
            if (m_proxy != null)
                m_proxy.Close();
        }

        /// <summary>
        /// Resolves the logger again if it is still null, so the exception handlers always have
        /// something to write to.
        /// </summary>
        private void EnsureLogger()
        {
            if (this.m_Logger == null)
            {
                m_Logger = DIContainer.Resolve<ILogger>(IxmelorResource.TextLoggerKey);
            }
        }

        /// <summary>
        /// JobNeedsResources
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="jobEventArgs"></param>
        private void workflowExecManager_JobNeedsResources(object sender, JobEventArgs jobEventArgs)
        {
            // Each relay handler silently drops the event when the proxy has been disposed.
            if (m_proxy != null)
            {
                // Publishing errors are logged and printed, then swallowed. A failed relay
                // therefore never escapes into the manager that raised the event.
                try
                {
                    m_proxy.JobNeedsResources(jobEventArgs.AppID, jobEventArgs.WorkflowID, jobEventArgs.JobID, jobEventArgs.Status.StatusValue.ToString());
                }
                catch (Exception ex)
                {
                    EnsureLogger();
                    string error = string.Format(IxmelorResource.LogFormat, MethodBase.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                    this.m_Logger.Write(error, Category.Exception, Severity.Error);
                    Console.WriteLine(ex.ToString());
                }
            }        
            
        }

        /// <summary>
        /// pass status progress message
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="jobEventArgs"></param>
        /// <param name="message"></param>
        private void workflowExecManager_StatusProgressMessage(object sender, JobEventArgs jobEventArgs, Message message)
        {
            if (m_proxy != null)
            {
                try
                {
                    // The status enum is sent as its ToString name, and message.Content becomes
                    // the progress text.
                    m_proxy.StatusProgressMessage(jobEventArgs.AppID,
                        jobEventArgs.WorkflowID, jobEventArgs.JobID, 
                        jobEventArgs.Status.StatusValue.ToString(), message.Content);
                }
                catch (Exception ex)
                {
                    EnsureLogger();
                    string error = string.Format(IxmelorResource.LogFormat, MethodBase.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                    this.m_Logger.Write(error, Category.Exception, Severity.Error);
                    Console.WriteLine(ex.ToString());
                }
            }        
            
        }

        private void workflowExecManager_WorkflowStatusChanged(object sender, WorkflowEventArgs workflowEventArgs)
        {
            if (m_proxy != null)
            {
                try
                {
                    // StatusDescription travels as the message argument.
                    m_proxy.WorkflowStatusChanged(workflowEventArgs.AppID, workflowEventArgs.WorkflowID, workflowEventArgs.Status.StatusValue.ToString(), workflowEventArgs.Status.StatusDescription);
                }
                catch (Exception ex)
                {
                    EnsureLogger();
                    string error = string.Format(IxmelorResource.LogFormat, MethodBase.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                    this.m_Logger.Write(error, Category.Exception, Severity.Error);
                    Console.WriteLine(ex.ToString());
                }
            }            
            
            // This bookkeeping sits outside the try, so it runs even when publishing failed or the
            // proxy is null. Completed, Aborted, Failed and AbortCompleted count as finished. Any
            // other status leaves the slot taken and the manager in the list.
            if ((workflowEventArgs.Status.StatusValue == ExecutionStatus.Completed)
                || (workflowEventArgs.Status.StatusValue == ExecutionStatus.Aborted )
                || (workflowEventArgs.Status.StatusValue == ExecutionStatus.Failed )
                || (workflowEventArgs.Status.StatusValue == ExecutionStatus.AbortCompleted ))
            {
                lock (m_workflowExecManagerList)
                {
                    // The counter drops before RemoveFromQueue, so the launch check inside it sees
                    // the free slot. Example: the limit is 2, with two managers running and one
                    // queued. A completion takes the count to 1, removal leaves a list of 2, and 2
                    // > 1 lets the queued manager start.
                    m_WorkflowsInProgress--;
                }
                // sender is the manager that raised the event. RemoveFromQueue matches it by
                // reference.
                RemoveFromQueue((WorkflowExecutionManager)sender); 
                
            }        
            
        }

        private void workflowExecManager_JobStatusChanged(object sender, JobEventArgs jobEventArgs)
        {
            if (m_proxy != null)
            {
                try
                {
                    m_proxy.JobStatusChanged(jobEventArgs.AppID, jobEventArgs.WorkflowID, jobEventArgs.JobID, jobEventArgs.Status.StatusValue.ToString());
                }
                catch (Exception ex)
                {
                    EnsureLogger();
                    string error = string.Format(IxmelorResource.LogFormat, MethodBase.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                    this.m_Logger.Write(error, Category.Exception, Severity.Error);
                    Console.WriteLine(ex.ToString());
                }
            }        
            
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        public void Dispose()
        {
            // Later manager events are dropped by the handlers instead of failing. Running and
            // queued managers are left as they are.
            if (m_proxy != null)
            {
                m_proxy.Close();
                m_proxy = null;
            }
            m_disposed = true;
        }

        /// <summary>
        /// abortWorkflow
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="appID"></param>
        public void AbortWorkflow(String workflowID, String appID)
        {
            // Matches on appID first. An empty or null workflowID calls AbortWorkflow on every
            // manager of that app. Otherwise the loop stops at the first manager with that
            // workflowID. Example: if app A holds W1 and W2, ("", A) aborts both and ("W2", A)
            // aborts only W2. The list itself is not changed here; entries leave only through
            // RemoveFromQueue.
            lock (m_workflowExecManagerList)
            {
                for (int i = 0; i < this.m_workflowExecManagerList.Count; i++)
                {
                    if (this.m_workflowExecManagerList[i] != null && 
                        this.m_workflowExecManagerList[i].GetAppID() == appID)
                    {
                        if (String.IsNullOrEmpty(workflowID) ||
                            this.m_workflowExecManagerList[i].GetWorkflowID() == workflowID)
                        {
                            this.m_workflowExecManagerList[i].AbortWorkflow();
                            if (!string.IsNullOrEmpty(workflowID))
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
             

        /// <summary>
        /// execute Workflow
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="appID"></param>
        /// <param name="dataAccessType"></param>
        /// <param name="workflowScriptSource"></param>
        /// <returns></returns>
        public void ExecuteWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            m_Logger.Write(ConstResource.InWf, Category.Info, Severity.Informational);
            //Set WorkflowMethod to execute
            NameValueCollection nvc = new NameValueCollection();
            // The script source reaches the manager in a NameValueCollection under the
            // DBWorkflowResource.DBNVColumnName key. Resume, restart and delete build the same
            // collection and differ only in the WorkflowMethod passed.
            nvc.Add(DBWorkflowResource.DBNVColumnName, workflowScriptSource);
            WorkflowExecutionManager iWorkflowExecMgr =
                                new WorkflowExecutionManager(appID, workflowID, dataAccessType, nvc
                                , WorkflowMethod.Execute);
            // By the time this returns, the manager is either started on a new thread or left
            // queued until a slot frees.
            AddToQueue(iWorkflowExecMgr);
        }

        /// <summary>
        /// resume Workflow
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="appID"></param>
        /// <param name="dataAccessType"></param>
        /// <param name="workflowScriptSource"></param>
        /// <returns></returns>
        public void ResumeWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            //Set WorkflowMethod to execute
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add(DBWorkflowResource.DBNVColumnName, workflowScriptSource);
            WorkflowExecutionManager iWorkflowExecMgr =
                                new WorkflowExecutionManager(appID, workflowID, dataAccessType, nvc
                                , WorkflowMethod.Resume);
            // Same queueing path as ExecuteWorkflow, with WorkflowMethod.Resume.
            AddToQueue(iWorkflowExecMgr);
        }

        /// <summary>
        /// restart Workflow
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="appID"></param>
        /// <param name="dataAccessType"></param>
        /// <param name="workflowScriptSource"></param>
        /// <returns></returns>
        public void RestartWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            //Set WorkflowMethod to execute
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add(DBWorkflowResource.DBNVColumnName, workflowScriptSource);
            WorkflowExecutionManager iWorkflowExecMgr =
                                new WorkflowExecutionManager(appID, workflowID, dataAccessType, nvc
                                , WorkflowMethod.Restart);
            // Same queueing path, with WorkflowMethod.Restart.
            AddToQueue(iWorkflowExecMgr);
        }

        /// <summary>
        /// delete Workflow
        /// </summary>
        /// <param name="workflowID"></param>
        /// <param name="appID"></param>
        /// <param name="dataAccessType"></param>
        /// <param name="workflowScriptSource"></param>
        /// <returns></returns>
        public void DeleteWorkflow(String workflowID, String appID, String dataAccessType, String workflowScriptSource)
        {
            //Set WorkflowMethod to execute
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add(DBWorkflowResource.DBNVColumnName, workflowScriptSource);
            WorkflowExecutionManager iWorkflowExecMgr =
                                new WorkflowExecutionManager(appID, workflowID, dataAccessType, nvc
                                , WorkflowMethod.Delete);
            // Same queueing path, with WorkflowMethod.Delete.
            AddToQueue(iWorkflowExecMgr);
        }

        private void AddToQueue(WorkflowExecutionManager workflowExecManager)
        {
            // Handlers are attached before the manager enters the list and before any launch, so
            // events from its run reach this service.
            workflowExecManager.JobStatusChanged +=
                    new JobStatusChangedHandler(workflowExecManager_JobStatusChanged);
            workflowExecManager.WorkflowStatusChanged +=
                    new WorkflowStatusChangedHandler(workflowExecManager_WorkflowStatusChanged);
            workflowExecManager.StatusProgressMessage +=
                    new StatusProgressMessageHandler(workflowExecManager_StatusProgressMessage);

            workflowExecManager.JobNeedsResources += 
                    new JobNeedsResourcesHandler(workflowExecManager_JobNeedsResources);

  

            lock (m_workflowExecManagerList)
            {
                // Managers join at the end, and the launch scan starts at index 0. Queued managers
                // therefore start in arrival order.
                m_workflowExecManagerList.Add(workflowExecManager);
            }
            

            CheckAndLaunchFromQueue();

        }

        private void RemoveFromQueue(WorkflowExecutionManager workflowExecManager)
        {
            lock (m_workflowExecManagerList)
            {
                for (int i = 0; i < this.m_workflowExecManagerList.Count; i++)
                {
                    if (workflowExecManager == m_workflowExecManagerList[i])
                    {
                        // Detaches the job status, workflow status and progress handlers added in
                        // AddToQueue. Delegates built from the same target and method compare
                        // equal, so the new instances remove the originals.
                        m_workflowExecManagerList[i].JobStatusChanged -=
                                new JobStatusChangedHandler(workflowExecManager_JobStatusChanged);
                        m_workflowExecManagerList[i].WorkflowStatusChanged -=
                                new WorkflowStatusChangedHandler(workflowExecManager_WorkflowStatusChanged);
                        m_workflowExecManagerList[i].StatusProgressMessage -=
                                new StatusProgressMessageHandler(workflowExecManager_StatusProgressMessage);
                        
                        m_workflowExecManagerList[i] = null;
                        // Removal happens under the list lock, so the launch scan never sees a
                        // half-updated list. A manager that is not found is skipped without error.
                        m_workflowExecManagerList.RemoveAt(i);
                        break;
                    }
                }
            }

            // Each removal can launch at most one queued manager.
            CheckAndLaunchFromQueue();
        }

        private void CheckAndLaunchFromQueue()
        {
            lock (m_workflowExecManagerList)
            {
                // Scans only when a slot is free and the list holds more managers than are
                // running. Example: with a limit of 3, 1 running and a list of 1, nothing is
                // scanned.
                if ((m_WorkflowsInProgress < m_ConcurrentWorkflowsLimit) && (m_workflowExecManagerList.Count > m_WorkflowsInProgress))
                {
                    for (int i = 0; i < m_workflowExecManagerList.Count; i++)
                    {
                        // The cast holds because AddToQueue is the only place that adds entries,
                        // and it takes WorkflowExecutionManager.
                        WorkflowExecutionManager wf = (WorkflowExecutionManager)m_workflowExecManagerList[i];
                        if (wf.m_workflowStartStatus.StatusValue == ExecutionStatus.Queued)
                        {
                            // If there is space in the queue,
                            // and there is an unexecuted workflow in the queue,
                            // then launch a new thread to execute it. 
                            ParameterizedThreadStart ts = new ParameterizedThreadStart(LaunchWorkflow);
                            Thread t = new Thread(ts);
                            // The manager is marked Running under the lock before its thread
                            // starts, so a later scan cannot launch it a second time.
                            wf.m_workflowStartStatus = new Status(ExecutionStatus.Running, null);
                            t.Start(m_workflowExecManagerList[i]);
                            // Counted as in progress from this point, not from when the thread
                            // begins executing.
                            m_WorkflowsInProgress++;
                            break; // Keeps a new thread from being immediately launched for the rest of the queued items.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the new thread. ExecuteWorkflow is called on every launch, whatever
        /// WorkflowMethod the manager was built with.
        /// </summary>
        private void LaunchWorkflow(Object workflowExecManager)
        {
            ((WorkflowExecutionManager)workflowExecManager).ExecuteWorkflow();
        }

        private void CancelWorkflow(Object workflowExecManager)
        {
            ((WorkflowExecutionManager)workflowExecManager).AbortWorkflow();
        }
    }
}
