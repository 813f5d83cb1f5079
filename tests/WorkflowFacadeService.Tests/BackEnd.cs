using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Interfaces;
using Xunit;
using Zensaro.WorkflowFramework;

namespace WorkflowFacadeService.Tests
{
    /// <summary>
    /// The back end, started as a user starts it, from the folder that the build copies it to.
    /// </summary>
    public sealed class BackEnd : IDisposable
    {
        /// <summary>
        /// The host is started from here, and its log is looked for here.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly NetTcpBinding Binding = new NetTcpBinding(SecurityMode.None);
        private readonly Process m_host;

        /// <summary>
        /// The one subscriber that the tests share: Mono's net.tcp listener can lose a connection that comes
        /// in just as an aborted one is dropped, so the tests do not connect one each.
        /// </summary>
        public readonly Subscriber Events;

        public BackEnd()
        {
            File.Delete(Path.Combine(Folder, "WorkflowFacadeService.log"));
            // Standard input is redirected so Dispose can press Enter; standard output so the
            // ready line can be read.
            m_host = Process.Start(new ProcessStartInfo("mono", "WorkflowFacadeService.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Blocks until the host has opened every service, so no test connects early; any other
            // first line fails the fixture.
            Assert.StartsWith("Workflow back end ready", m_host.StandardOutput.ReadLine());
            Events = new Subscriber();
        }

        public WorkflowFacadeProxy Facade()
        {
            return new WorkflowFacadeProxy(Binding, new EndpointAddress("net.tcp://localhost:8731/WorkflowFacade"));
        }

        public void Dispose()
        {
            // The subscriber goes before the host stops, so the host does not publish to a closing
            // channel.
            Events.Dispose();
            // Enter makes the host close its services; after 10 seconds it is killed.
            m_host.StandardInput.WriteLine();
            if (!m_host.WaitForExit(10000))
            {
                m_host.Kill();
            }
        }
    }

    /// <summary>
    /// A client subscribed to the four events, which records each as "workflowID: event".
    /// </summary>
    public sealed class Subscriber : IWorkflowServiceEvents, IDisposable
    {
        /// <summary>
        /// Names must match the IWorkflowServiceEvents operations, since the publisher looks them
        /// up by name.
        /// </summary>
        public static readonly string[] Operations = { "JobStatusChanged", "WorkflowStatusChanged", "StatusProgressMessage", "JobNeedsResources" };
        public readonly WorkflowEventsSubscribeProxy Proxy;
        private readonly List<string> m_events = new List<string>();

        public Subscriber()
        {
            Proxy = new WorkflowEventsSubscribeProxy(new InstanceContext(this), BackEnd.Binding,
                new EndpointAddress("net.tcp://localhost:8733/WorkflowSubscription"));
            foreach (string operation in Operations)
            {
                Proxy.Subscribe(operation);
            }
        }

        public string[] Events
        {
            get { lock (m_events) return m_events.ToArray(); }
        }

        /// <summary>
        /// Waits for the final status of the workflow's run number 'runs' and returns the workflow's events.
        /// </summary>
        public string[] WaitForEnd(string workflowID, int runs = 1)
        {
            // Any workflow status other than Running is an end; runs counts ends, so 2 waits for
            // the second run.
            return WaitFor(workflowID, e => e.StartsWith("workflow ") && !e.StartsWith("workflow Running"), runs);
        }

        public string[] WaitFor(string workflowID, Func<string, bool> arrived, int count = 1)
        {
            lock (m_events)
            {
                // One 60-second deadline for all the events awaited, not for each.
                DateTime deadline = DateTime.Now.AddSeconds(60);
                while (Of(workflowID).Count(arrived) < count)
                {
                    // Wait releases the lock so callbacks can Add; a timeout fails with every
                    // recorded event listed.
                    Assert.True(Monitor.Wait(m_events, deadline - DateTime.Now), "no such event: " + string.Join(", ", m_events));
                }
                return Of(workflowID);
            }
        }

        private string[] Of(string workflowID)
        {
            // Strips the "ID: " prefix, e.g. "abc: job a Running" gives "job a Running".
            return m_events.Where(e => e.StartsWith(workflowID + ": ")).Select(e => e.Substring(workflowID.Length + 2)).ToArray();
        }

        private void Add(string workflowID, string text)
        {
            lock (m_events)
            {
                m_events.Add(workflowID + ": " + text);
                // Wakes every waiter; each rechecks its own condition.
                Monitor.PulseAll(m_events);
            }
        }

        public void JobStatusChanged(string appID, string workflowID, string jobID, string jobStatus)
        {
            Add(workflowID, "job " + jobID + " " + jobStatus);
        }

        public void WorkflowStatusChanged(string appID, string workflowID, string workflowStatus, string message)
        {
            // A null message adds nothing, leaving a trailing space: "workflow Running ".
            Add(workflowID, "workflow " + workflowStatus + " " + message);
        }

        public void StatusProgressMessage(string appID, string workflowID, string jobID, string jobStatus, string message)
        {
            Add(workflowID, jobID + " says " + message);
        }

        public void JobNeedsResources(string appID, string workflowID, string jobID, string jobStatus)
        {
            Add(workflowID, jobID + " needs resources " + jobStatus);
        }

        public void Dispose()
        {
            // Mono does not finish closing a duplex net.tcp session; the back end drops a subscriber that has gone.
            Proxy.Abort();
        }
    }
}
