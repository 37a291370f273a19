-- Tables of the example service, the same on both stands.
CREATE TABLE departments (
    id         BIGSERIAL PRIMARY KEY,
    company_id UUID NOT NULL,
    code       TEXT NOT NULL UNIQUE,
    name       TEXT NOT NULL
);

CREATE TABLE notes (
    id         BIGSERIAL PRIMARY KEY,
    company_id UUID NOT NULL,
    author_id  UUID,
    body       TEXT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE currencies (
    code TEXT PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE audit_log (
    id         BIGSERIAL PRIMARY KEY,
    company_id UUID NOT NULL,
    message    TEXT NOT NULL
);

CREATE TABLE sessions (
    id      UUID PRIMARY KEY,
    user_id UUID NOT NULL
);
