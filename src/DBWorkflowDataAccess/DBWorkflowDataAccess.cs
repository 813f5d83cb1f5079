using System.Collections.Generic;
using System.Configuration;
using Npgsql;

namespace DBWorkflowDataAccess
{
    public static class DBWorkflowResource
    {
        /// <summary>
        /// Name under which the workflow script is handed to the execution manager.
        /// </summary>
        public const string DBNVColumnName = "WorkflowScript";
    }

    /// <summary>
    /// Keeps the last status of each job of a workflow in PostgreSQL (schema.sql), through the
    /// WorkflowDB connection string of the host.
    /// </summary>
    public class DBWorkflowDataAccess
    {
        /// <summary>
        /// Read when the object is built; a host without a WorkflowDB connection string gets a
        /// NullReferenceException here.
        /// </summary>
        private readonly string m_connectionString = ConfigurationManager.ConnectionStrings["WorkflowDB"].ConnectionString;

        public Dictionary<string, string> GetJobStatuses(string appID, string workflowID)
        {
            var statuses = new Dictionary<string, string>();
            using (var connection = new NpgsqlConnection(m_connectionString))
            using (var command = Command(connection, "SELECT job_id, status FROM job_status WHERE app_id = @app AND workflow_id = @workflow", appID, workflowID))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Indexer assignment, so a repeated job_id keeps the later row instead of
                    // throwing.
                    statuses[reader.GetString(0)] = reader.GetString(1);
                }
            }
            return statuses;
        }

        public void SaveJobStatus(string appID, string workflowID, string jobID, string status)
        {
            // VALUES is positional, so the table's columns must run app, workflow, job, status;
            // the conflict target needs a unique key on the three IDs, and saving again overwrites
            // the status.
            Execute("INSERT INTO job_status VALUES (@app, @workflow, @job, @status) " +
                "ON CONFLICT (app_id, workflow_id, job_id) DO UPDATE SET status = @status", appID, workflowID, jobID, status);
        }

        public void DeleteJobStatuses(string appID, string workflowID)
        {
            Execute("DELETE FROM job_status WHERE app_id = @app AND workflow_id = @workflow", appID, workflowID);
        }

        private void Execute(string sql, params string[] values)
        {
            using (var connection = new NpgsqlConnection(m_connectionString))
            using (var command = Command(connection, sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens the connection and binds the values, in order, to @app, @workflow, @job and @status.
        /// </summary>
        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params string[] values)
        {
            // The caller's using disposes the opened connection.
            connection.Open();
            var command = new NpgsqlCommand(sql, connection);
            // Values bind by position in this order; more than four throw
            // IndexOutOfRangeException.
            string[] names = { "app", "workflow", "job", "status" };
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue(names[i], values[i]);
            }
            return command;
        }
    }
}
