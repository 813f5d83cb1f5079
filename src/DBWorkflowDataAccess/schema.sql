-- Schema of DBWorkflowDataAccess: the last status of each job of a workflow.
DO $$ BEGIN
    CREATE ROLE workflow LOGIN PASSWORD 'workflow';
EXCEPTION WHEN duplicate_object THEN NULL;
END $$;

CREATE TABLE IF NOT EXISTS job_status (
    app_id      text NOT NULL,
    workflow_id text NOT NULL,
    job_id      text NOT NULL,
    status      text NOT NULL,
    PRIMARY KEY (app_id, workflow_id, job_id)
);

GRANT SELECT, INSERT, UPDATE, DELETE ON job_status TO workflow;
