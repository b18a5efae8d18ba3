-- The installation, its settings, secrets and access, the diary, and what the host keeps
-- about itself: diagnostic samples, the job journal, the notification queue and absences.
-- Types: TEXT, INTEGER or a token that Migration.SqlFor turns into each engine's type.
-- Every table ends with {strict} (STRICT on SQLite) and has an id column: the archive reads
-- each table ORDER BY id.

-- The identity of this installation, checked at every start (one row).
CREATE TABLE installation (
  id {uuid} PRIMARY KEY,
  fingerprint TEXT NOT NULL,
  engine TEXT NOT NULL,
  protected_restart {bool} NOT NULL,
  created_at {timestamp} NOT NULL,
  renewed_at {timestamp} NOT NULL
){strict};

-- Settings: one JSON value per key.
CREATE TABLE config (
  id {uuid} PRIMARY KEY,
  key TEXT NOT NULL,
  value {json} NOT NULL,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (key)
){strict};

CREATE TABLE config_history (
  id {uuid} PRIMARY KEY,
  key TEXT NOT NULL,
  old_value {json},
  new_value {json},
  changed_by TEXT,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX config_history_key ON config_history (key, created_at);

-- Broker keys and other secrets, sealed.
CREATE TABLE secrets (
  id {uuid} PRIMARY KEY,
  name TEXT NOT NULL,
  ciphertext {bytes} NOT NULL,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (name)
){strict};

CREATE TABLE users (
  id {uuid} PRIMARY KEY,
  username TEXT NOT NULL,
  password_hash TEXT NOT NULL,
  must_change_password {bool} NOT NULL,
  totp_secret {bytes},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (username)
){strict};

CREATE TABLE sessions (
  id {uuid} PRIMARY KEY,
  user_id {uuid} NOT NULL,
  token_hash TEXT NOT NULL,
  user_agent TEXT,
  address TEXT,
  created_at {timestamp} NOT NULL,
  last_seen_at {timestamp} NOT NULL,
  expires_at {timestamp} NOT NULL,
  UNIQUE (token_hash)
){strict};
CREATE INDEX sessions_user ON sessions (user_id);

-- The diary.
CREATE TABLE journal (
  id {uuid} PRIMARY KEY,
  occurred_at {timestamp} NOT NULL,
  kind TEXT NOT NULL,
  code TEXT,
  message TEXT NOT NULL,
  data {json},
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX journal_occurred ON journal (occurred_at);
CREATE INDEX journal_code ON journal (code);

CREATE TABLE diagnostic_samples (
  id {uuid} PRIMARY KEY,
  taken_at {timestamp} NOT NULL,
  process_started_at {timestamp} NOT NULL,
  kind TEXT NOT NULL,
  version TEXT NOT NULL,
  working_set {long} NOT NULL,
  private_bytes {long} NOT NULL,
  managed_heap {long} NOT NULL,
  gc_committed {long} NOT NULL,
  gc_gen0 {long} NOT NULL,
  gc_gen1 {long} NOT NULL,
  gc_gen2 {long} NOT NULL,
  gc_pause_ms {float} NOT NULL,
  threads INTEGER NOT NULL,
  handles INTEGER NOT NULL,
  cpu_ms {float} NOT NULL,
  pool_threads INTEGER NOT NULL,
  pool_pending {long} NOT NULL,
  lock_contentions {long} NOT NULL,
  exceptions {long} NOT NULL,
  db_bytes {long},
  warnings INTEGER NOT NULL,
  errors INTEGER NOT NULL,
  calls {json},
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX diagnostic_samples_taken ON diagnostic_samples (taken_at);

-- The job journal: one row per scheduled job, one per run.
CREATE TABLE jobs (
  id {uuid} PRIMARY KEY,
  name TEXT NOT NULL,
  description TEXT,
  last_due_at {timestamp},
  last_finished_at {timestamp},
  last_outcome TEXT,
  last_error TEXT,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (name)
){strict};

CREATE TABLE job_runs (
  id {uuid} PRIMARY KEY,
  job TEXT NOT NULL,
  due_at {timestamp},
  started_at {timestamp} NOT NULL,
  finished_at {timestamp},
  outcome TEXT,
  missed {bool} NOT NULL,
  error TEXT,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX job_runs_started ON job_runs (started_at);

-- Messages to the owner on Telegram: queued, retried, sent or given up.
CREATE TABLE notifications (
  id {uuid} PRIMARY KEY,
  code TEXT,
  message TEXT NOT NULL,
  status TEXT NOT NULL,
  attempts INTEGER NOT NULL,
  last_error TEXT,
  sent_at {timestamp},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL
){strict};
CREATE INDEX notifications_status ON notifications (status, created_at);

-- Downtime of the program, shown once on the overview until acknowledged.
CREATE TABLE absences (
  id {uuid} PRIMARY KEY,
  started_at {timestamp} NOT NULL,
  ended_at {timestamp} NOT NULL,
  acknowledged_at {timestamp},
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX absences_ended ON absences (ended_at);
