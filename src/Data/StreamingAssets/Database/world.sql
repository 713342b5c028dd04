-- Stand-in for the shipped world database: the tables and columns the program's queries read, with a few rows
-- around EGKK and EGJJ. The service builds Database/world.db from this text (stubs/Services/WorldDb.cs).

CREATE TABLE airport (airport_id INTEGER PRIMARY KEY, ident TEXT NOT NULL, iata TEXT, name TEXT, airport_name TEXT,
  laty REAL NOT NULL, lonx REAL NOT NULL, altitude INTEGER, mag_var REAL, is_closed INTEGER NOT NULL DEFAULT 0);
CREATE TABLE com (com_id INTEGER PRIMARY KEY, airport_ident TEXT NOT NULL, type TEXT NOT NULL, frequency INTEGER NOT NULL, name TEXT);
CREATE TABLE vor (vor_id INTEGER PRIMARY KEY, ident TEXT NOT NULL, name TEXT, region TEXT, frequency INTEGER, laty REAL NOT NULL, lonx REAL NOT NULL);
CREATE TABLE waypoint (waypoint_id INTEGER PRIMARY KEY, ident TEXT NOT NULL, region TEXT, type TEXT, laty REAL NOT NULL, lonx REAL NOT NULL);
CREATE TABLE centers (airspace_name TEXT, latitude REAL, longitude REAL, frequency REAL, callsign TEXT, cpdlc_logon_code TEXT);
CREATE TABLE airspace (name TEXT, category TEXT, airspace_class TEXT, is_hazard INTEGER NOT NULL DEFAULT 0,
  min_alt INTEGER, min_alt_type TEXT, max_alt INTEGER, max_alt_type TEXT,
  min_lonx REAL, min_laty REAL, max_lonx REAL, max_laty REAL, geometry BLOB);
CREATE TABLE enroute_sector (region TEXT, sector_id TEXT, group_name TEXT, callsign TEXT, pos_type TEXT, frequency TEXT,
  min_alt INTEGER, max_alt INTEGER, min_lonx REAL, min_laty REAL, max_lonx REAL, max_laty REAL, geometry BLOB, cpdlc_logon_code TEXT);
CREATE INDEX airport_ident ON airport(ident);
CREATE INDEX com_airport ON com(airport_ident);
CREATE INDEX vor_ident ON vor(ident);
CREATE INDEX waypoint_ident ON waypoint(ident);

INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('EGKK', 'LGW', 'London Gatwick', 'LONDON GATWICK', 51.148056, -0.190278, 202, 0.5, 0);
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('EGLL', 'LHR', 'London Heathrow', 'LONDON HEATHROW', 51.477500, -0.461389, 83, 0.5, 0);
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('EGLC', 'LCY', 'London City', 'LONDON CITY', 51.505278, 0.055278, 19, 0.3, 0);
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('EGKB', 'BQH', 'London Biggin Hill', 'LONDON BIGGIN HILL', 51.330833, 0.032500, 598, 0.3, 0);
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('EGJJ', 'JER', 'Jersey', 'JERSEY', 49.207947, -2.195508, 277, 1.0, 0);
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('EGJB', 'GCI', 'Guernsey', 'GUERNSEY', 49.434956, -2.601969, 336, 1.2, 0);
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKK', 'ATIS', 136525, 'GATWICK INFORMATION');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKK', 'D', 121955, 'GATWICK DELIVERY');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKK', 'G', 121800, 'GATWICK GROUND');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKK', 'T', 124225, 'GATWICK TOWER');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKK', 'A', 126825, 'GATWICK DIRECTOR');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGLL', 'ATIS', 128080, 'HEATHROW INFORMATION');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGLL', 'T', 118505, 'HEATHROW TOWER');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGLL', 'G', 121905, 'HEATHROW GROUND');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGLC', 'T', 118080, 'CITY TOWER');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGLC', 'ATIS', 136355, 'CITY INFORMATION');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKB', 'INF', 129405, 'BIGGIN INFORMATION');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKB', 'AWOS', 121880, 'BIGGIN AWOS');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGJJ', 'ATIS', 134680, 'JERSEY INFORMATION');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGJJ', 'T', 119455, 'JERSEY TOWER');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGJJ', 'G', 121905, 'JERSEY GROUND');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGJJ', 'A', 118555, 'JERSEY APPROACH');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGJB', 'T', 119855, 'GUERNSEY TOWER');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGJB', 'ATIS', 109400, 'GUERNSEY INFORMATION');
-- A grass field with an air/ground radio station (no ATC).
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('EGKH', NULL, 'Headcorn', 'LASHENDEN (HEADCORN)', 51.156667, 0.641667, 72, 0.3, 0);
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('EGKH', 'RDO', 122005, 'HEADCORN RADIO');
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('MID', 'MIDHURST', 'EG', 114000, 51.053889, -0.625000);
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('OCK', 'OCKHAM', 'EG', 115300, 51.305000, -0.447222);
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('BIG', 'BIGGIN', 'EG', 115100, 51.331111, 0.034722);
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('SFD', 'SEAFORD', 'EG', 117000, 50.760556, 0.121944);
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('SAM', 'SOUTHAMPTON', 'EG', 113350, 50.955278, -1.345000);
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('GWC', 'GOODWOOD', 'EG', 114750, 50.855278, -0.756667);
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('JSY', 'JERSEY', 'EG', 112200, 49.221111, -2.046111);
INSERT INTO vor (ident, name, region, frequency, laty, lonx) VALUES ('GUR', 'GUERNSEY', 'EG', 109400, 49.435000, -2.601944);
INSERT INTO waypoint (ident, region, type, laty, lonx) VALUES ('TIMBA', 'EG', 'WN', 50.945556, 0.261667);
INSERT INTO waypoint (ident, region, type, laty, lonx) VALUES ('ORTAC', 'EG', 'WN', 50.000000, -2.000000);
INSERT INTO waypoint (ident, region, type, laty, lonx) VALUES ('BOGNA', 'EG', 'WN', 50.744167, -0.618333);
INSERT INTO waypoint (ident, region, type, laty, lonx) VALUES ('HARDY', 'EG', 'WN', 50.820000, -0.400000);
INSERT INTO waypoint (ident, region, type, laty, lonx) VALUES ('NEDUL', 'EG', 'WN', 49.650000, -2.050000);
INSERT INTO centers VALUES ('LONDON', 50.0000, -3.0000, 127.430, 'London Control', 'EGTT');
INSERT INTO centers VALUES ('LONDON', 52.5000, -3.0000, 127.430, 'London Control', 'EGTT');
INSERT INTO centers VALUES ('LONDON', 52.5000, 2.0000, 127.430, 'London Control', 'EGTT');
INSERT INTO centers VALUES ('LONDON', 50.0000, 2.0000, 127.430, 'London Control', 'EGTT');
INSERT INTO centers VALUES ('JERSEY', 48.8000, -3.0000, 125.200, 'Jersey Control', NULL);
INSERT INTO centers VALUES ('JERSEY', 50.0000, -3.0000, 125.200, 'Jersey Control', NULL);
INSERT INTO centers VALUES ('JERSEY', 50.0000, -1.5000, 125.200, 'Jersey Control', NULL);
INSERT INTO centers VALUES ('JERSEY', 48.8000, -1.5000, 125.200, 'Jersey Control', NULL);
INSERT INTO airspace VALUES ('GATWICK CTR', 'Controlled', 'D', 0, 0, 'MSL', 2500, 'MSL', -0.4000, 51.0500, 0.0200, 51.2500, X'04000000CDCCCCBE33334C42CDCCCCBE00004D420AD7A33C00004D420AD7A33C33334C42');
INSERT INTO airspace VALUES ('LONDON TMA', 'Controlled', 'A', 0, 2500, 'MSL', 24500, 'MSL', -1.2000, 50.7500, 0.8000, 51.9000, X'040000009A9999BF00004B429A9999BF9A994F42CDCC4C3F9A994F42CDCC4C3F00004B42');
INSERT INTO airspace VALUES ('JERSEY CTR', 'Controlled', 'D', 0, 0, 'MSL', 8000, 'MSL', -2.6000, 48.9000, -1.8000, 49.5000, X'04000000666626C09A994342666626C0000046426666E6BF000046426666E6BF9A994342');
INSERT INTO airspace VALUES ('EG D037', 'Danger', NULL, 1, 0, 'MSL', 2000, 'MSL', -0.9000, 50.6000, -0.7000, 50.7000, X'04000000666666BF66664A42666666BFCDCC4A42333333BFCDCC4A42333333BF66664A42');
INSERT INTO enroute_sector VALUES ('EGTT', 'S29', 'LONDON', 'London Control', 'CTR', '127.430', 0, 66000, -3.0000, 50.0000, 2.0000, 52.5000, X'04000000000040C000004842000040C00000524200000040000052420000004000004842', 'EGTT');
INSERT INTO enroute_sector VALUES ('EGJJ', 'JSY', 'JERSEY', 'Jersey Control', 'CTR', '125.200', 0, 19500, -3.0000, 48.8000, -1.5000, 50.0000, X'04000000000040C033334342000040C0000048420000C0BF000048420000C0BF33334342', NULL);

-- A small towered field in the US (Class D surface area) and one in Australia (Class D control zone), for the US and AU VFR flows.
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('KOSH', 'OSH', 'Wittman Regional', 'WITTMAN RGNL', 43.984444, -88.556944, 808, -2.5, 0);
INSERT INTO airport (ident, iata, name, airport_name, laty, lonx, altitude, mag_var, is_closed) VALUES ('YMMB', 'MBW', 'Moorabbin', 'MOORABBIN', -37.975833, 145.102222, 50, 11.5, 0);
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('KOSH', 'T', 118500, 'OSHKOSH TOWER');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('KOSH', 'G', 121900, 'OSHKOSH GROUND');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('KOSH', 'ATIS', 125900, 'OSHKOSH ATIS');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('YMMB', 'T', 118100, 'MOORABBIN TOWER');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('YMMB', 'G', 119900, 'MOORABBIN GROUND');
INSERT INTO com (airport_ident, type, frequency, name) VALUES ('YMMB', 'ATIS', 120900, 'MOORABBIN ATIS');
INSERT INTO airspace VALUES ('OSHKOSH CLASS D', 'Controlled', 'D', 0, 0, 'MSL', 3300, 'MSL', -88.6589, 43.9111, -88.4551, 44.0578, X'040000005B51B1C2F7A42F425B51B1C2303B304203E9B0C2303B304203E9B0C2F7A42F42');
INSERT INTO airspace VALUES ('MOORABBIN CTR', 'Controlled', 'D', 0, 0, 'MSL', 2500, 'MSL', 145.0388, -38.0258, 145.1656, -37.9258, X'04000000EF0911436B1A18C2EF09114305B417C2652A114305B417C2652A11436B1A18C2');
INSERT INTO centers VALUES ('CHICAGO', 43.0000, -90.0000, 132.525, 'Chicago Center', NULL);
INSERT INTO centers VALUES ('CHICAGO', 45.0000, -90.0000, 132.525, 'Chicago Center', NULL);
INSERT INTO centers VALUES ('CHICAGO', 45.0000, -87.0000, 132.525, 'Chicago Center', NULL);
INSERT INTO centers VALUES ('CHICAGO', 43.0000, -87.0000, 132.525, 'Chicago Center', NULL);
INSERT INTO centers VALUES ('MELBOURNE', -39.0000, 144.0000, 135.700, 'Melbourne Centre', NULL);
INSERT INTO centers VALUES ('MELBOURNE', -37.0000, 144.0000, 135.700, 'Melbourne Centre', NULL);
INSERT INTO centers VALUES ('MELBOURNE', -37.0000, 146.0000, 135.700, 'Melbourne Centre', NULL);
INSERT INTO centers VALUES ('MELBOURNE', -39.0000, 146.0000, 135.700, 'Melbourne Centre', NULL);
