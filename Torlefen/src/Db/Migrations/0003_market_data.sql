-- Market data: instruments, daily and minute bars, their quality, the reference sources.
-- Prices and volumes of bars are {float}: they are measures, not money held.
-- Days are TEXT yyyy-MM-dd.

CREATE TABLE instruments (
  id {uuid} PRIMARY KEY,
  venue TEXT NOT NULL,
  symbol TEXT NOT NULL,
  name TEXT,
  asset_class TEXT,
  quote_currency TEXT NOT NULL,
  base_currency TEXT,
  exchange TEXT,
  tick_size {money},
  lot_size {money},
  min_size {money},
  min_notional {money},
  status TEXT,
  fractionable {bool},
  is_fund {bool},
  listed_at {timestamp},
  created_at {timestamp} NOT NULL,
  updated_at {timestamp},
  UNIQUE (venue, symbol)
){strict};

CREATE TABLE bars_1d (
  id {uuid} PRIMARY KEY,
  instrument_id {uuid} NOT NULL,
  day TEXT NOT NULL,
  open {float} NOT NULL,
  high {float} NOT NULL,
  low {float} NOT NULL,
  close {float} NOT NULL,
  volume {float} NOT NULL,
  quote_volume {float},
  adj_open {float},
  adj_high {float},
  adj_low {float},
  adj_close {float},
  source TEXT NOT NULL,
  quality TEXT,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (instrument_id, day)
){strict};

CREATE TABLE bars_1m (
  id {uuid} PRIMARY KEY,
  instrument_id {uuid} NOT NULL,
  opens_at {timestamp} NOT NULL,
  open {float} NOT NULL,
  high {float} NOT NULL,
  low {float} NOT NULL,
  close {float} NOT NULL,
  volume {float} NOT NULL,
  source TEXT NOT NULL,
  quality TEXT,
  created_at {timestamp} NOT NULL,
  UNIQUE (instrument_id, opens_at)
){strict};
CREATE INDEX bars_1m_opens ON bars_1m (opens_at);

-- Gaps and faults found in the data, until resolved.
CREATE TABLE data_issues (
  id {uuid} PRIMARY KEY,
  instrument_id {uuid},
  timeframe TEXT NOT NULL,
  kind TEXT NOT NULL,
  starts_at {timestamp} NOT NULL,
  ends_at {timestamp} NOT NULL,
  status TEXT NOT NULL,
  attempts INTEGER NOT NULL,
  detail TEXT NOT NULL,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL
){strict};
CREATE INDEX data_issues_open ON data_issues (status, instrument_id);

-- Each outside source: on or off, and how its last request went.
CREATE TABLE source_state (
  id {uuid} PRIMARY KEY,
  source TEXT NOT NULL,
  enabled {bool} NOT NULL,
  last_request_at {timestamp},
  last_success_at {timestamp},
  last_error TEXT,
  note TEXT,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (source)
){strict};

CREATE TABLE calendar_events (
  id {uuid} PRIMARY KEY,
  kind TEXT NOT NULL,
  title TEXT NOT NULL,
  currency TEXT,
  symbol TEXT,
  occurs_at {timestamp} NOT NULL,
  time_known {bool} NOT NULL,
  time_hint TEXT,
  impact TEXT,
  forecast TEXT,
  previous TEXT,
  source TEXT NOT NULL,
  source_key TEXT NOT NULL,
  created_at {timestamp} NOT NULL,
  updated_at {timestamp} NOT NULL,
  UNIQUE (source_key)
){strict};
CREATE INDEX calendar_events_occurs ON calendar_events (occurs_at);

CREATE TABLE market_mood (
  id {uuid} PRIMARY KEY,
  indicator TEXT NOT NULL,
  as_of {timestamp} NOT NULL,
  value {float} NOT NULL,
  label TEXT,
  source TEXT NOT NULL,
  created_at {timestamp} NOT NULL,
  UNIQUE (indicator, as_of)
){strict};

CREATE TABLE fx_rates (
  id {uuid} PRIMARY KEY,
  base TEXT NOT NULL,
  quote TEXT NOT NULL,
  rate_date TEXT NOT NULL,
  rate {money} NOT NULL,
  source TEXT NOT NULL,
  created_at {timestamp} NOT NULL,
  UNIQUE (base, quote, rate_date)
){strict};

CREATE TABLE universe_members (
  id {uuid} PRIMARY KEY,
  universe TEXT NOT NULL,
  as_of TEXT NOT NULL,
  instrument_id {uuid} NOT NULL,
  rank INTEGER NOT NULL,
  created_at {timestamp} NOT NULL
){strict};
CREATE INDEX universe_members_as_of ON universe_members (universe, as_of);

CREATE TABLE spread_samples (
  id {uuid} PRIMARY KEY,
  instrument_id {uuid} NOT NULL,
  sampled_at {timestamp} NOT NULL,
  spread_bp {float} NOT NULL,
  created_at {timestamp} NOT NULL,
  UNIQUE (instrument_id, sampled_at)
){strict};
CREATE INDEX spread_samples_sampled ON spread_samples (sampled_at);

CREATE TABLE corporate_actions (
  id {uuid} PRIMARY KEY,
  instrument_id {uuid},
  symbol TEXT NOT NULL,
  kind TEXT NOT NULL,
  ex_date TEXT NOT NULL,
  ratio {money},
  cash_amount {money},
  currency TEXT,
  new_symbol TEXT,
  source TEXT NOT NULL,
  source_key TEXT NOT NULL,
  created_at {timestamp} NOT NULL,
  UNIQUE (source_key)
){strict};
CREATE INDEX corporate_actions_symbol ON corporate_actions (symbol);
CREATE INDEX corporate_actions_ex_date ON corporate_actions (ex_date);

-- Market sessions: open or closed on a day, and when.
CREATE TABLE market_calendar (
  id {uuid} PRIMARY KEY,
  market TEXT NOT NULL,
  session_date TEXT NOT NULL,
  is_open {bool} NOT NULL,
  open_at {timestamp},
  close_at {timestamp},
  created_at {timestamp} NOT NULL,
  UNIQUE (market, session_date)
){strict};
