-- Accounts at the brokers, strategies, orders, fills and the books kept from them.
-- Money, quantities and prices are {money}: TEXT on SQLite, read back exactly, never summed in SQL.

CREATE TABLE accounts (
  id {uuid} PRIMARY KEY,
  name TEXT NOT NULL,
  broker TEXT NOT NULL,
  environment TEXT NOT NULL,
  base_currency TEXT NOT NULL,
  created_at {timestamp} NOT NULL
){strict};

-- The reconciliation state of each account: normal or prudent, and what the key may do.
CREATE TABLE account_status (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  mode TEXT NOT NULL,
  mode_since {timestamp},
  mode_reason TEXT,
  differences {json},
  last_reconciled_at {timestamp},
  last_outcome TEXT,
  key_can_trade {bool},
  key_can_withdraw {bool},
  key_checked_at {timestamp},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (account_id)
){strict};

CREATE TABLE reconciliations (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  outcome TEXT NOT NULL,
  details {json},
  occurred_at {timestamp} NOT NULL,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX reconciliations_occurred ON reconciliations (occurred_at);

-- One row per strategy: its stage, account, capital and running state.
CREATE TABLE strategy_state (
  id {uuid} PRIMARY KEY,
  strategy TEXT NOT NULL,
  account_id {uuid},
  live_account_id {uuid},
  stage TEXT NOT NULL,
  exit_only {bool},
  live_confirmed_at {timestamp},
  live_confirmed_by TEXT,
  stage_since {timestamp},
  stage_reason TEXT,
  share {money},
  capital {money} NOT NULL,
  qualification {json},
  state {json},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (strategy)
){strict};

CREATE TABLE strategy_stage_history (
  id {uuid} PRIMARY KEY,
  strategy TEXT NOT NULL,
  from_stage TEXT,
  to_stage TEXT NOT NULL,
  reason TEXT,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX strategy_stage_history_strategy ON strategy_stage_history (strategy);

CREATE TABLE capital_changes (
  id {uuid} PRIMARY KEY,
  broker TEXT NOT NULL,
  amount_eur {money} NOT NULL,
  currency TEXT NOT NULL,
  fx_rate {money} NOT NULL,
  amount {money} NOT NULL,
  changed_by TEXT NOT NULL,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX capital_changes_broker ON capital_changes (broker, created_at);

-- Accounting: the cash movements, the fills and the lots they open and close.
CREATE TABLE cash_ledger (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  strategy TEXT,
  currency TEXT NOT NULL,
  kind TEXT NOT NULL,
  amount {money} NOT NULL,
  fill_id {uuid},
  note TEXT,
  reverses_id {uuid},
  occurred_at {timestamp} NOT NULL,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX cash_ledger_account ON cash_ledger (account_id, strategy);
CREATE INDEX cash_ledger_reverses ON cash_ledger (reverses_id);

CREATE TABLE fills (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  order_id {uuid},
  instrument_id {uuid} NOT NULL,
  execution_id TEXT NOT NULL,
  strategy TEXT NOT NULL,
  side TEXT NOT NULL,
  quantity {money} NOT NULL,
  price {money} NOT NULL,
  fee {money} NOT NULL,
  fee_currency TEXT NOT NULL,
  reference_price {money},
  slippage_bp {money},
  reverses_id {uuid},
  executed_at {timestamp} NOT NULL,
  created_at {timestamp} NOT NULL
){strict};
CREATE UNIQUE INDEX fills_execution ON fills (account_id, execution_id);
CREATE INDEX fills_position ON fills (account_id, instrument_id, strategy, executed_at);

CREATE TABLE lots (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  instrument_id {uuid} NOT NULL,
  strategy TEXT NOT NULL,
  fill_id {uuid} NOT NULL,
  quantity {money} NOT NULL,
  price {money} NOT NULL,
  closes_id {uuid},
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX lots_position ON lots (account_id, instrument_id, strategy);

CREATE TABLE positions (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  instrument_id {uuid} NOT NULL,
  strategy TEXT NOT NULL,
  quantity {money} NOT NULL,
  average_price {money} NOT NULL,
  last_price {money},
  stop_price {money},
  opened_at {timestamp} NOT NULL,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL
){strict};
CREATE INDEX positions_holding ON positions (account_id, instrument_id, strategy);

-- A trade: from the first buy of a position to the sale that closes it.
CREATE TABLE trades (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  instrument_id {uuid} NOT NULL,
  strategy TEXT NOT NULL,
  status TEXT NOT NULL,
  opened_at {timestamp} NOT NULL,
  closed_at {timestamp},
  bought_quantity {money} NOT NULL,
  bought_value {money} NOT NULL,
  sold_quantity {money} NOT NULL,
  sold_value {money} NOT NULL,
  fees {money} NOT NULL,
  realized {money} NOT NULL,
  exit_reason TEXT,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL
){strict};
CREATE INDEX trades_position ON trades (account_id, instrument_id, strategy, status);
CREATE INDEX trades_closed ON trades (closed_at);

-- What a corporate action left that cannot be held: fractions, cash in lieu.
CREATE TABLE residues (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  instrument_id {uuid} NOT NULL,
  strategy TEXT,
  quantity {money} NOT NULL,
  value {money},
  currency TEXT,
  reason TEXT,
  created_at {timestamp} NOT NULL
){strict};

-- Corporate actions already applied to an account's book.
CREATE TABLE applied_actions (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  source_key TEXT NOT NULL,
  created_at {timestamp} NOT NULL,
  UNIQUE (account_id, source_key)
){strict};

-- Orders at the brokers, their state changes, and the executions that place them step by step.
CREATE TABLE orders (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  execution_id {uuid},
  instrument_id {uuid} NOT NULL,
  strategy TEXT NOT NULL,
  client_order_id TEXT NOT NULL,
  broker_order_id TEXT,
  side TEXT NOT NULL,
  order_type TEXT NOT NULL,
  purpose TEXT,
  quantity {money} NOT NULL,
  limit_price {money},
  stop_price {money},
  time_in_force TEXT,
  post_only {bool},
  reference_price {money},
  step INTEGER,
  status TEXT NOT NULL,
  filled_quantity {money} NOT NULL,
  average_fill_price {money},
  reason TEXT,
  submitted_at {timestamp},
  closed_at {timestamp},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL
){strict};
CREATE INDEX orders_account ON orders (account_id, status);
CREATE INDEX orders_client ON orders (client_order_id);
CREATE INDEX orders_created ON orders (created_at);

CREATE TABLE order_events (
  id {uuid} PRIMARY KEY,
  order_id {uuid} NOT NULL,
  from_status TEXT,
  to_status TEXT NOT NULL,
  filled_quantity {money},
  note TEXT,
  occurred_at {timestamp} NOT NULL,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX order_events_order ON order_events (order_id);

CREATE TABLE executions (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  instrument_id {uuid} NOT NULL,
  strategy TEXT NOT NULL,
  side TEXT NOT NULL,
  purpose TEXT NOT NULL,
  quantity {money} NOT NULL,
  filled {money} NOT NULL,
  order_key TEXT NOT NULL,
  sequence INTEGER NOT NULL,
  step INTEGER NOT NULL,
  reference_price {money},
  tolerance {money},
  stop_level {money},
  status TEXT NOT NULL,
  reason TEXT,
  started_at {timestamp} NOT NULL,
  step_started_at {timestamp},
  alerted_at {timestamp},
  finished_at {timestamp},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL
){strict};
CREATE INDEX executions_account ON executions (account_id, status);
CREATE INDEX executions_key ON executions (account_id, order_key);

-- Orders decided by a strategy and released at their time.
CREATE TABLE planned_orders (
  id {uuid} PRIMARY KEY,
  decision_id {uuid} NOT NULL,
  strategy TEXT NOT NULL,
  account_id {uuid} NOT NULL,
  instrument_id {uuid} NOT NULL,
  side TEXT NOT NULL,
  purpose TEXT NOT NULL,
  quantity {money} NOT NULL,
  exit_all {bool} NOT NULL,
  stop_level {money},
  stop_offset {money},
  reference_price {money} NOT NULL,
  reason TEXT,
  due_at {timestamp} NOT NULL,
  valid_until {timestamp},
  status TEXT NOT NULL,
  outcome TEXT,
  execution_id {uuid},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL
){strict};
CREATE INDEX planned_orders_due ON planned_orders (status, due_at);

-- One row per strategy run and decision day: run_key makes a run happen once.
CREATE TABLE engine_runs (
  id {uuid} PRIMARY KEY,
  strategy TEXT NOT NULL,
  run_key TEXT NOT NULL,
  decision_day TEXT NOT NULL,
  decision_id {uuid} NOT NULL,
  mode TEXT NOT NULL,
  state {json},
  proposed {json},
  created_at {timestamp} NOT NULL,
  UNIQUE (run_key)
){strict};
CREATE INDEX engine_runs_strategy ON engine_runs (strategy, decision_day);

-- Every stage of every decision, with its reasons.
CREATE TABLE decisions (
  id {uuid} PRIMARY KEY,
  decision_id {uuid} NOT NULL,
  strategy TEXT NOT NULL,
  account_id {uuid},
  symbol TEXT,
  stage TEXT NOT NULL,
  outcome TEXT NOT NULL,
  reasons {json},
  data {json},
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX decisions_decision ON decisions (decision_id);
CREATE INDEX decisions_strategy ON decisions (strategy, created_at);

-- Equity over time: total, per account and per strategy, in each world.
CREATE TABLE equity_snapshots (
  id {uuid} PRIMARY KEY,
  taken_at {timestamp} NOT NULL,
  scope TEXT NOT NULL,
  world TEXT,
  account_id {uuid},
  strategy TEXT,
  currency TEXT,
  equity {money} NOT NULL,
  cash {money},
  invested {money},
  flows {money},
  twr_index {money},
  peak_index {money},
  drawdown_pct {money},
  fx_effect {money},
  benchmark {money},
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX equity_snapshots_scope ON equity_snapshots (scope, world, taken_at);
CREATE INDEX equity_snapshots_strategy ON equity_snapshots (account_id, strategy, taken_at);

CREATE TABLE risk_events (
  id {uuid} PRIMARY KEY,
  world TEXT,
  kind TEXT NOT NULL,
  severity TEXT NOT NULL,
  message TEXT NOT NULL,
  data {json},
  occurred_at {timestamp} NOT NULL,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX risk_events_occurred ON risk_events (occurred_at);

-- The risk control's own state, one row per world.
CREATE TABLE risk_state (
  id {uuid} PRIMARY KEY,
  world TEXT NOT NULL,
  state {json} NOT NULL,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (world)
){strict};

-- The internal simulators' order books, one per account.
CREATE TABLE simulator_books (
  id {uuid} PRIMARY KEY,
  account_id {uuid} NOT NULL,
  book {json} NOT NULL,
  seen_until {timestamp},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (account_id)
){strict};
