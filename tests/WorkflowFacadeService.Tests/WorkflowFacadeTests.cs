/*
 * xUnit tests that drive a real back-end process, started once for the whole class by the BackEnd
 * fixture, and share its single Subscriber. Each test uses fresh GUID workflow IDs, so the shared
 * recorded events can be separated per workflow. A test sends requests through a facade proxy,
 * blocks on WaitForEnd or WaitFor, and compares the recorded event strings. The jobs run the echo,
 * sh, true, false and sleep commands.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WorkflowFacadeService.Tests
{
    /// <summary>
    /// Each job of the back end, through WorkflowFacadeProxy and WorkflowEventsSubscribeProxy.
    /// </summary>
    public class WorkflowFacadeTests : IClassFixture<BackEnd>
    {
        private const string App = "tests";
        /// <summary>
        /// {0} is job b's command. Job a echoes "a", which shows up as the event "a says a".
        /// </summary>
        private const string TwoJobs = "<Workflow><Job ID='a' Command='echo' Arguments='a'/><Job ID='b' Command='{0}'/></Workflow>";
        private readonly BackEnd m_backEnd;
        private readonly Subscriber m_subscriber;

        public WorkflowFacadeTests(BackEnd backEnd)
        {
            m_backEnd = backEnd;
            m_subscriber = backEnd.Events;
        }

        private static string NewID()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string Sleep(int seconds)
        {
            return "<Workflow><Job ID='s' Command='sleep' Arguments='" + seconds + "'/></Workflow>";
        }

        /// <summary>
        /// Executes the two jobs a (echo) and b (the command), which fails with "false", and returns the workflow's ID.
        /// </summary>
        private string ExecuteTwoJobs(string commandOfB)
        {
            // With "false" the first run records seven events: workflow Running, job a Running, a
            // says a, job a Completed, job b Running, job b Failed, and workflow Failed. That is
            // why later tests skip seven.
            string workflowID = NewID();
            using (var facade = m_backEnd.Facade())
            {
                facade.ExecuteWorkflow(workflowID, App, "DB", string.Format(TwoJobs, commandOfB));
            }
            m_subscriber.WaitForEnd(workflowID);
            return workflowID;
        }

        [Fact]
        public void ExecuteReportsEachJobItsOutputAndCompleted()
        {
            string workflowID = NewID();
            using (var facade = m_backEnd.Facade())
            {
                facade.ExecuteWorkflow(workflowID, App, "DB",
                    "<Workflow><Job ID='a' Command='sh' Arguments='-c \"echo one; echo two\"'/><Job ID='b' Command='true'/></Workflow>");
            }
            // "workflow Running " ends in a space because a null message concatenates as an empty
            // string.
            Assert.Equal(new[] { "workflow Running ", "job a Running", "a says one", "a says two", "job a Completed",
                "job b Running", "job b Completed", "workflow Completed " }, m_subscriber.WaitForEnd(workflowID));
            Assert.Contains("Info Informational Processing message from Workflow Execution Manager...",
                File.ReadAllText(Path.Combine(BackEnd.Folder, "WorkflowFacadeService.log")));
        }

        /// <summary>
        /// The three cases are: exit code 1 from false, a command that cannot start (reported
        /// through JobNeedsResources), and an unknown data access type that fails right after
        /// Running.
        /// </summary>
        [Theory]
        [InlineData("false", "DB", "job a Failed", "workflow Failed Job a failed with exit code 1")]
        [InlineData("no-such-program", "DB", "a needs resources Failed", "workflow Failed Job a cannot start no-such-program")]
        [InlineData("true", "XML", "workflow Running ", "workflow Failed Unknown data access type: XML")]
        public void ErrorsEndTheWorkflowFailedWithTheReason(string command, string dataAccessType, string reported, string end)
        {
            string workflowID = NewID();
            using (var facade = m_backEnd.Facade())
            {
                facade.ExecuteWorkflow(workflowID, App, dataAccessType, "<Workflow><Job ID='a' Command='" + command + "'/></Workflow>");
            }
            string[] events = m_subscriber.WaitForEnd(workflowID);
            Assert.Contains(reported, events);
            Assert.StartsWith(end, events.Last());
        }

        [Fact]
        public void AbortEndsRunningWorkflowsAndAQueuedOneWithoutRunningIt()
        {
            // A fresh application ID keeps the abort-all call from touching workflows of other
            // tests.
            string app = NewID(), running = NewID(), other = NewID(), queued = NewID();
            using (var facade = m_backEnd.Facade())
            {
                facade.ExecuteWorkflow(running, app, "DB", Sleep(30));
                facade.ExecuteWorkflow(other, app, "DB", Sleep(30));
                facade.ExecuteWorkflow(queued, app, "DB", Sleep(0));
                // Waiting for both jobs to run means the abort kills processes rather than
                // catching the workflows between jobs.
                m_subscriber.WaitFor(running, e => e == "job s Running");
                m_subscriber.WaitFor(other, e => e == "job s Running");
                facade.AbortWorkflow(queued, app);
                facade.AbortWorkflow("", app); // every workflow of the application
                foreach (string workflowID in new[] { running, other })
                {
                    Assert.Equal(new[] { "workflow Running ", "job s Running", "job s Aborted", "workflow AbortCompleted Job s aborted" },
                        m_subscriber.WaitForEnd(workflowID));
                }
                // The queued workflow never ran, so its only event is Aborted.
                Assert.Equal(new[] { "workflow Aborted Workflow aborted while queued" }, m_subscriber.WaitForEnd(queued));
            }
        }

        [Fact]
        public void ResumeRunsOnlyTheJobsThatDidNotComplete()
        {
            string workflowID = ExecuteTwoJobs("false");
            using (var facade = m_backEnd.Facade())
            {
                facade.ResumeWorkflow(workflowID, App, "DB", string.Format(TwoJobs, "true"));
            }
            Assert.Equal(new[] { "job b Running", "job b Completed", "workflow Completed " },
                m_subscriber.WaitForEnd(workflowID, 2).Skip(7).Where(e => e != "workflow Running "));
        }

        [Fact]
        public void RestartRunsEveryJobAgain()
        {
            string workflowID = ExecuteTwoJobs("false");
            using (var facade = m_backEnd.Facade())
            {
                facade.RestartWorkflow(workflowID, App, "DB", string.Format(TwoJobs, "true"));
            }
            // After a Restart, job a runs again, which the "a says a" line shows.
            Assert.Equal(new[] { "workflow Running ", "job a Running", "a says a", "job a Completed", "job b Running", "job b Completed", "workflow Completed " },
                m_subscriber.WaitForEnd(workflowID, 2).Skip(7));
        }

        [Fact]
        public void DeleteRemovesTheStoredJobStates()
        {
            string workflowID = ExecuteTwoJobs("false");
            using (var facade = m_backEnd.Facade())
            {
                facade.DeleteWorkflow(workflowID, App, "DB", "");
                // Delete adds two events, bringing the total to nine.
                Assert.Equal(new[] { "workflow Running ", "workflow Completed Workflow deleted: its job states are removed" },
                    m_subscriber.WaitForEnd(workflowID, 2).Skip(7));
                facade.ResumeWorkflow(workflowID, App, "DB", string.Format(TwoJobs, "true"));
            }
            // After the delete, Resume finds no stored statuses, so job a runs again.
            Assert.Contains("job a Completed", m_subscriber.WaitForEnd(workflowID, 3).Skip(9));
        }

        [Fact]
        public void TheConcurrencyLimitOfTwoQueuesTheThirdWorkflow()
        {
            string first = NewID(), second = NewID(), third = NewID();
            using (var facade = m_backEnd.Facade())
            {
                facade.ExecuteWorkflow(first, App, "DB", Sleep(2));
                facade.ExecuteWorkflow(second, App, "DB", Sleep(2));
                facade.ExecuteWorkflow(third, App, "DB", Sleep(0));
            }
            m_subscriber.WaitForEnd(third);
            var events = m_subscriber.Events.ToList();
            // Index of the first completion among the two sleeping workflows, which frees a slot
            // for the third.
            int firstEnd = events.FindIndex(e => e == first + ": workflow Completed " || e == second + ": workflow Completed ");
            // The second workflow starts before any slot frees, and the third only after one does.
            Assert.True(events.IndexOf(second + ": workflow Running ") < firstEnd);
            Assert.True(events.IndexOf(third + ": workflow Running ") > firstEnd);
        }

        [Fact]
        public void NoEventsOfAnOperationAfterItsUnsubscribe()
        {
            using (var unsubscribed = new Subscriber())
            {
                // Only WorkflowStatusChanged is dropped, so job events still arrive but no
                // workflow events do.
                unsubscribed.Proxy.Unsubscribe("WorkflowStatusChanged");
                string workflowID = ExecuteTwoJobs("true");
                Assert.Contains(workflowID + ": job b Completed", unsubscribed.Events);
                Assert.DoesNotContain(unsubscribed.Events, e => e.Contains("workflow"));
            }
        }
    }
}
