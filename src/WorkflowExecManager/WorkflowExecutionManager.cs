/*
 * Runs one workflow. It reads an XML script from the parameters, runs each direct Job child of the
 * root in document order as a child process, and stores each job's end status through
 * DBWorkflowDataAccess. It raises events for workflow and job status, for each line a job writes,
 * and for jobs that cannot start. WorkflowMethod picks the behaviour: Resume skips jobs stored as
 * Completed, Execute and Restart first clear the stored statuses, and Delete only clears them.
 * ExecuteWorkflow runs on the caller's thread, while AbortWorkflow can come from another thread;
 * the two share m_abortRequested and m_jobProcess, guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using DBWorkflowDataAccess;

namespace WorkflowExecManager
{
    /// <summary>
    /// Runs one workflow script, &lt;Workflow&gt;&lt;Job ID="" Command="" Arguments=""/&gt;...&lt;/Workflow&gt;:
    /// its jobs in order, each as a process, keeping each job's last status through the data access.
    /// </summary>
    public class WorkflowExecutionManager : IWorkflowExecutionManager
    {
        #region Fields

        /// <summary>
        /// Queued until the facade launches the run.
        /// </summary>
        public Status m_workflowStartStatus = new Status(ExecutionStatus.Queued, null);
        private readonly string m_appID;
        private readonly string m_workflowID;
        private readonly string m_dataAccessType;
        private readonly NameValueCollection m_parameters;
        private readonly WorkflowMethod m_method;
        /// <summary>
        /// AbortWorkflow sets this flag, and nothing here clears it. It is checked before the run
        /// starts, before each job, and after each job's process has been stored.
        /// </summary>
        private bool m_abortRequested;
        /// <summary>
        /// Holds the process of the running job, or null between jobs. It is only set and cleared
        /// under lock(this), so AbortWorkflow kills either the current job or nothing.
        /// </summary>
        private Process m_jobProcess;

        #endregion

        public event JobStatusChangedHandler JobStatusChanged;
        public event WorkflowStatusChangedHandler WorkflowStatusChanged;
        public event StatusProgressMessageHandler StatusProgressMessage;
        public event JobNeedsResourcesHandler JobNeedsResources;

        /// <summary>
        /// Run accepts only the dataAccessType "DB". It reads the script from the parameters under
        /// DBWorkflowResource.DBNVColumnName, except for Delete.
        /// </summary>
        public WorkflowExecutionManager(string appID, string workflowID, string dataAccessType,
            NameValueCollection parameters, WorkflowMethod method)
        {
            m_appID = appID;
            m_workflowID = workflowID;
            m_dataAccessType = dataAccessType;
            m_parameters = parameters;
            m_method = method;
        }

        public string GetAppID()
        {
            return m_appID;
        }

        public string GetWorkflowID()
        {
            return m_workflowID;
        }

        /// <summary>
        /// Runs the workflow on the calling thread and reports how it ended.
        /// </summary>
        public void ExecuteWorkflow()
        {
            // An abort that arrived while the workflow was queued produces a single Aborted event,
            // with no Running event before it.
            if (m_abortRequested)
            {
                OnWorkflowStatusChanged(new Status(ExecutionStatus.Aborted, "Workflow aborted while queued"));
                return;
            }
            OnWorkflowStatusChanged(new Status(ExecutionStatus.Running, null));
            Status end;
            // Any exception out of Run, a database error for example, becomes Failed with its
            // message. So a Running event is followed by a final one.
            try
            {
                end = Run();
            }
            catch (Exception ex)
            {
                end = new Status(ExecutionStatus.Failed, ex.Message);
            }
            OnWorkflowStatusChanged(end);
        }

        /// <summary>
        /// Kills the running job, or keeps a queued workflow from running any.
        /// </summary>
        public void AbortWorkflow()
        {
            // This lock pairs with the ones in RunJob. If the abort lands after Process.Start but
            // before m_jobProcess is stored, RunJob sees the flag once it has stored the process,
            // and kills it itself.
            lock (this)
            {
                m_abortRequested = true;
                Kill(m_jobProcess);
            }
        }

        private Status Run()
        {
            // This check runs before any database access. The workflow still reports Running first
            // and then Failed.
            if (m_dataAccessType != "DB")
            {
                return new Status(ExecutionStatus.Failed, "Unknown data access type: " + m_dataAccessType);
            }
            var dataAccess = new DBWorkflowDataAccess.DBWorkflowDataAccess();
            // Delete never reads the script and ends Completed with an explanatory message.
            if (m_method == WorkflowMethod.Delete)
            {
                dataAccess.DeleteJobStatuses(m_appID, m_workflowID);
                return new Status(ExecutionStatus.Completed, "Workflow deleted: its job states are removed");
            }
            XElement[] jobs;
            try
            {
                // An unparsable script ends the workflow Failed with the parser's message, without
                // touching the stored statuses.
                jobs = XElement.Parse(m_parameters[DBWorkflowResource.DBNVColumnName]).Elements("Job").ToArray();
            }
            catch (Exception ex)
            {
                return new Status(ExecutionStatus.Failed, "Workflow script cannot be read: " + ex.Message);
            }
            // Only Resume reads the stored statuses. For Execute and Restart the empty dictionary
            // means no job is skipped.
            Dictionary<string, string> stored = m_method == WorkflowMethod.Resume
                ? dataAccess.GetJobStatuses(m_appID, m_workflowID) : new Dictionary<string, string>();
            // Execute and Restart clear the previous run's statuses, so a later Resume sees only
            // this run's results.
            if (m_method != WorkflowMethod.Resume)
            {
                dataAccess.DeleteJobStatuses(m_appID, m_workflowID);
            }
            foreach (XElement job in jobs)
            {
                string jobID = (string)job.Attribute("ID");
                string storedStatus;
                // Only Completed jobs are skipped. For example, if a is stored Completed and b
                // Failed, Resume reruns b alone.
                if (stored.TryGetValue(jobID, out storedStatus) && storedStatus == ExecutionStatus.Completed.ToString())
                {
                    continue;
                }
                // Checked before each job, so an abort between jobs stops before the next process
                // starts.
                if (m_abortRequested)
                {
                    return new Status(ExecutionStatus.AbortCompleted, "Workflow aborted before job " + jobID);
                }
                Status jobEnd = RunJob(jobID, (string)job.Attribute("Command"), (string)job.Attribute("Arguments"));
                // The job's status is saved whatever the outcome, so a later Resume knows which
                // jobs completed.
                dataAccess.SaveJobStatus(m_appID, m_workflowID, jobID, jobEnd.StatusValue.ToString());
                // The first job that does not complete ends the workflow, and the later jobs are
                // not run. Aborted maps to AbortCompleted, anything else to Failed, and both keep
                // the job's reason.
                if (jobEnd.StatusValue == ExecutionStatus.Aborted)
                {
                    return new Status(ExecutionStatus.AbortCompleted, jobEnd.StatusDescription);
                }
                if (jobEnd.StatusValue != ExecutionStatus.Completed)
                {
                    return new Status(ExecutionStatus.Failed, jobEnd.StatusDescription);
                }
            }
            return new Status(ExecutionStatus.Completed, null);
        }

        /// <summary>
        /// Reports Running, starts the process, and forwards each line of its standard output as a
        /// StatusProgressMessage. It then decides the job's end status. A start failure raises
        /// JobNeedsResources and then a Failed job status.
        /// </summary>
        private Status RunJob(string jobID, string command, string arguments)
        {
            var running = new Status(ExecutionStatus.Running, null);
            OnJobStatusChanged(jobID, running);
            Process process;
            try
            {
                // Redirecting standard output requires UseShellExecute to be false. A null
                // Arguments attribute becomes an empty string.
                process = Process.Start(new ProcessStartInfo(command, arguments ?? "")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            }
            catch (Exception ex)
            {
                var failed = new Status(ExecutionStatus.Failed, "Job " + jobID + " cannot start " + command + ": " + ex.Message);
                JobNeedsResources?.Invoke(this, JobArgs(jobID, failed));
                OnJobStatusChanged(jobID, failed);
                return failed;
            }
            Status end;
            using (process)
            {
                lock (this)
                {
                    m_jobProcess = process;
                    if (m_abortRequested)
                    {
                        Kill(process);
                    }
                }
                string line;
                // Reads until the process closes its output, and only then waits for exit, so
                // every line is forwarded before the end status.
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    StatusProgressMessage?.Invoke(this, JobArgs(jobID, running), new Message { Content = line });
                }
                process.WaitForExit();
                lock (this)
                {
                    m_jobProcess = null;
                    // An abort takes precedence over the exit code. Otherwise exit code 0 is
                    // Completed, and for example exit code 1 gives "Job b failed with exit code
                    // 1".
                    end = m_abortRequested ? new Status(ExecutionStatus.Aborted, "Job " + jobID + " aborted")
                        : process.ExitCode == 0 ? new Status(ExecutionStatus.Completed, null)
                        : new Status(ExecutionStatus.Failed, "Job " + jobID + " failed with exit code " + process.ExitCode);
                }
            }
            OnJobStatusChanged(jobID, end);
            return end;
        }

        /// <summary>
        /// Null means no job is running. InvalidOperationException means the process has already
        /// exited, so there is nothing to kill.
        /// </summary>
        private static void Kill(Process process)
        {
            try
            {
                process?.Kill();
            }
            catch (InvalidOperationException)
            {
                // The job has ended already.
            }
        }

        private JobEventArgs JobArgs(string jobID, Status status)
        {
            return new JobEventArgs { AppID = m_appID, WorkflowID = m_workflowID, JobID = jobID, Status = status };
        }

        private void OnJobStatusChanged(string jobID, Status status)
        {
            JobStatusChanged?.Invoke(this, JobArgs(jobID, status));
        }

        private void OnWorkflowStatusChanged(Status status)
        {
            WorkflowStatusChanged?.Invoke(this, new WorkflowEventArgs { AppID = m_appID, WorkflowID = m_workflowID, Status = status });
        }
    }
}
