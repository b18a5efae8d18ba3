-- The research lab: planned trials, run in the background, with their verdict and report.

CREATE TABLE backtest_trials (
  id {uuid} PRIMARY KEY,
  strategy TEXT NOT NULL,
  strategy_version TEXT NOT NULL,
  plan {json} NOT NULL,
  plan_hash TEXT NOT NULL,
  variants INTEGER NOT NULL,
  status TEXT NOT NULL,
  verdict TEXT,
  data_fingerprint TEXT,
  summary {json},
  report {json},
  error TEXT,
  created_at {timestamp} NOT NULL,
  started_at {timestamp},
  finished_at {timestamp}
){strict};
CREATE INDEX backtest_trials_status ON backtest_trials (status, created_at);
