-- Tables of a new station database. Flags are text: '1' for yes, '0' for no; club_waiting,
-- tx_waiting and other_waiting are '1' while a request waits and '2' once it is denied.
CREATE TABLE settings (name TEXT PRIMARY KEY, value TEXT);
CREATE TABLE users (name TEXT PRIMARY KEY, banned TEXT DEFAULT '0', banned_until TEXT DEFAULT '',
    club_member TEXT DEFAULT '0', club_waiting TEXT DEFAULT '0', cantx TEXT DEFAULT '0', tx_waiting TEXT DEFAULT '0',
    has_amp TEXT DEFAULT '0', has_tuner TEXT DEFAULT '0', has_switch TEXT DEFAULT '0', has_rotator TEXT DEFAULT '0',
    other_waiting TEXT DEFAULT '0', deny_reason TEXT DEFAULT '');
CREATE TABLE ips (ip TEXT PRIMARY KEY, banned TEXT DEFAULT '0', banned_until TEXT DEFAULT '');
CREATE TABLE events (name TEXT, start_time TEXT);
