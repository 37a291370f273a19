-- Command inbox: one row per command_id, also the work queue of the executor.
CREATE TABLE tenant_transfer_inbox (
    command_id   UUID PRIMARY KEY,
    job_id       UUID NOT NULL,
    generation   INT NOT NULL,
    command_type TEXT NOT NULL,
    payload      JSONB NOT NULL,
    status       TEXT NOT NULL,
    received_at  TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp(),
    started_at   TIMESTAMPTZ,
    finished_at  TIMESTAMPTZ,
    result       JSONB,
    error        TEXT
);

CREATE INDEX tenant_transfer_inbox_queue ON tenant_transfer_inbox (received_at)
    WHERE status IN ('pending', 'running');

-- Generation fence per job.
CREATE TABLE tenant_transfer_fence (
    job_id     UUID PRIMARY KEY,
    generation INT NOT NULL,
    cancelled  BOOLEAN NOT NULL DEFAULT FALSE,
    updated_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

-- Step journal: finished tables of a command.
CREATE TABLE tenant_transfer_steps (
    command_id  UUID NOT NULL,
    step        TEXT NOT NULL,
    inserted    BIGINT NOT NULL,
    updated     BIGINT NOT NULL,
    skipped     BIGINT NOT NULL,
    recorded_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    PRIMARY KEY (command_id, step)
);

-- Frozen companies, one row per job and company.
CREATE TABLE tenant_transfer_freeze (
    job_id     UUID NOT NULL,
    company_id UUID NOT NULL,
    generation INT NOT NULL,
    reason     TEXT,
    frozen_at  TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    PRIMARY KEY (job_id, company_id)
);

-- Live instances of the service.
CREATE TABLE tenant_transfer_instances (
    instance_id  UUID PRIMARY KEY,
    host         TEXT NOT NULL,
    heartbeat_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp()
);

-- Drain acknowledgements per job generation and instance.
CREATE TABLE tenant_transfer_freeze_ack (
    job_id          UUID NOT NULL,
    generation      INT NOT NULL,
    instance_id     UUID NOT NULL,
    error           TEXT,
    acknowledged_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    PRIMARY KEY (job_id, generation, instance_id)
);
