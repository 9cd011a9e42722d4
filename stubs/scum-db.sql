-- Stand-in for the game server's save database SCUM.db (stubs/, not the real schema):
-- only the tables and columns that ScumDBTool reads, with sample rows for every page.
-- Tests build their databases from this file; stubs/start-servers.sh builds the served copy.

CREATE TABLE user_profile (id INTEGER PRIMARY KEY, user_id TEXT, name TEXT, fame_points REAL, play_time INTEGER, last_login_time TEXT);
CREATE TABLE squad (id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE squad_member (squad_id INTEGER, user_profile_id INTEGER, rank INTEGER);
CREATE TABLE base (id INTEGER PRIMARY KEY, owner_user_profile_id INTEGER, location_x REAL, location_y REAL);
CREATE TABLE base_element (element_id INTEGER PRIMARY KEY, base_id INTEGER, asset TEXT, owner_profile_id INTEGER, element_health REAL);
CREATE TABLE base_element_item (element_id INTEGER, item_entity_id INTEGER);
CREATE TABLE item_entity (entity_id INTEGER PRIMARY KEY, xml TEXT);
CREATE TABLE entity (id INTEGER PRIMARY KEY, class TEXT, location_x REAL, location_y REAL, location_z REAL, parent_entity_id INTEGER, owning_entity_id INTEGER);
CREATE TABLE vehicle_spawner (vehicle_asset_id TEXT, vehicle_entity_id INTEGER, vehicle_last_access_time INTEGER);
CREATE TABLE vehicle_entity (entity_id INTEGER PRIMARY KEY, item_container_entity_id INTEGER);
CREATE TABLE custom_zone_region (id INTEGER PRIMARY KEY, map_id INTEGER, name TEXT, location_x REAL, location_y REAL, size_x REAL, size_y REAL, configuration_index INTEGER);
CREATE TABLE custom_zone_configuration (id INTEGER PRIMARY KEY, map_id INTEGER, name TEXT);
CREATE TABLE survival_stats (user_profile_id INTEGER, kills INTEGER, deaths INTEGER, minutes_survived INTEGER);
CREATE TABLE prisoner (id INTEGER PRIMARY KEY, user_profile_id INTEGER, time_of_death TEXT);
CREATE TABLE prisoner_entity (entity_id INTEGER, prisoner_id INTEGER);
CREATE TABLE bank_account_registry (id INTEGER PRIMARY KEY, account_owner_user_profile_id INTEGER, bank_account_number TEXT);
CREATE TABLE bank_account_registry_currencies (bank_account_id INTEGER, currency_type INTEGER, account_balance INTEGER);
CREATE TABLE bank_account_registry_cards (bank_account_id INTEGER, card_entity_id INTEGER, card_type TEXT);
CREATE TABLE elevated_users (user_id TEXT);

-- Players: Alpha and Alpha Wolf in squad Wolves, Bravo and Delta in squad Bears, Charlie solo.
INSERT INTO user_profile VALUES
  (1, '76561198000000001', 'Alpha',      120.5, 36000, '2026-12-10 10:00:05'),
  (2, '76561198000000002', 'Bravo',       80.0, 18000, '2026-12-10 10:30:00'),
  (3, '76561198000000003', 'Alpha Wolf',  40.0,  7200, '2026-12-09 21:00:00'),
  (4, '76561198000000004', 'Charlie',    200.0, 54000, '2026-12-08 18:45:00'),
  (5, '76561198000000005', 'Delta',       10.0,  3600, '2026-12-07 12:00:00');
INSERT INTO squad VALUES (10, 'Wolves'), (20, 'Bears');
INSERT INTO squad_member VALUES (10, 1, 2), (10, 3, 1), (20, 2, 2), (20, 5, 1);

-- Zones: configuration_index is 0-based, custom_zone_configuration.id 1-based.
INSERT INTO custom_zone_configuration VALUES (1, 1, 'PvP'), (2, 1, 'Händler');
INSERT INTO custom_zone_region VALUES
  (1, 1, 'Nordzone', 100000, 100000, 50000, 50000, 0),
  (2, 1, 'Handelsposten', -300000, -300000, 20000, 20000, 1);

-- Bases: 100 (Wolves, PvP zone), 200 (Bears, no zone, no flag, low condition),
-- 300 and 400 (Charlie, 300 in the trader zone).
INSERT INTO base VALUES
  (100, 1, 110000, 95000),
  (200, 2, -200000, 50000),
  (300, 4, -300000, -295000),
  (400, 4, 0, 0);
INSERT INTO base_element VALUES
  (1001, 100, 'BP_Base_Flag_C', 1, 1.0),
  (1002, 100, 'BP_Cabinet_Large_Wood_C', 1, 1.0),
  (1003, 100, 'BP_Cabinet_Large_Wood_C', 1, 0.9),
  (1004, 100, 'BP_Cabinet_Large_Wood_C', 3, 0.9),
  (1005, 100, 'BP_Wardrobe_Improvised_Wood_C', 3, 0.8),
  (1006, 100, 'BP_Chest_Wooden_C', 1, 1.0),
  (1007, 100, 'BP_Wall_Wood_C', 1, 0.9),
  (2001, 200, 'BP_Wall_Wood_C', 2, 0.2),
  (2002, 200, 'BP_Floor_Wood_C', 2, 0.3),
  (2003, 200, 'BP_Cabinet_Large_Wood_C', 5, 0.4),
  (2004, 200, 'BP_Kitchen_Element_C', 2, 0.5),
  (3001, 300, 'BP_Base_Flag_C', 4, 1.0),
  (3002, 300, 'BP_Cabinet_Large_Wood_C', 4, 1.0),
  (3003, 300, 'BP_Wall_Wood_C', 4, 1.0),
  (4001, 400, 'BP_Base_Flag_C', 4, 1.0),
  (4002, 400, 'BP_Wall_Wood_C', 4, 0.95);
INSERT INTO base_element_item VALUES (1002, 9001), (1006, 8001), (3002, 9003);

-- Containers and chests; the owner and the name sit in the item XML.
INSERT INTO item_entity VALUES
  (8001, '<Item _owningUserProfileId="1"><Component Name="NameableComponent" _name="Vorratskiste" /></Item>'),
  (8002, '<Item _owningUserProfileId="3"><Component Name="NameableComponent" _name="Werkzeugkiste" /></Item>'),
  (8003, '<Item _owningUserProfileId="4" />'),
  (9001, '<Item _owningUserProfileId="1"><Component Name="NameableComponent" _name="Kleiderschrank" /></Item>'),
  (9003, '<Item _owningUserProfileId="4" />'),
  (6001, '<Item _owningUserProfileId="4" />'),
  (6002, '<Item _owningUserProfileId="4" />'),
  (6003, '<Item _owningUserProfileId="4" />'),
  (6004, '<Item _owningUserProfileId="2" />'),
  (6005, '<Item _owningUserProfileId="5" />'),
  (6006, '<Item _owningUserProfileId="2" />'),
  (6007, '<Item _owningUserProfileId="1" />'),
  (6008, '<Item />'),
  (6009, '<Item />');
INSERT INTO entity VALUES
  (8001, 'BP_Chest_Wooden_C', 112000, 96000, 50, NULL, NULL),
  (8002, 'BP_Chest_Metal_C', 108000, 94000, 50, NULL, NULL),
  (8003, 'BP_Chest_Wooden_C', -300500, -295500, 10, NULL, NULL),
  (8101, 'Nails', 0, 0, 0, 8001, NULL),
  (8102, 'Nails', 0, 0, 0, 8001, NULL),
  (8103, 'Rope', 0, 0, 0, 8001, NULL),
  (8201, 'Hammer', 0, 0, 0, 8002, NULL),
  (9101, 'Shirt_Cotton', 0, 0, 0, 9001, NULL),
  (9102, 'Jeans', 0, 0, 0, 9001, NULL),
  -- vehicles (5008 has no entity row and so no position)
  (5001, 'BPC_Rager', 10000, 20000, 100, NULL, NULL),
  (5002, 'BPC_Rager', 12000, 22000, 100, NULL, NULL),
  (5003, 'BPC_Laika', -50000, 30000, 90, NULL, NULL),
  (5004, 'BPC_Dirtbike', -198000, 52000, 80, NULL, NULL),
  (5005, 'BPC_Rager', -201000, 49000, 80, NULL, NULL),
  (5006, 'BPC_Laika', -202000, 48000, 80, NULL, NULL),
  (5007, 'BPC_Cruiser', 109000, 94000, 60, NULL, NULL),
  (5009, 'BPC_MountainBike', 300000, -100000, 40, NULL, NULL),
  -- vehicle contents: 6001 holds items and a backpack with its own item, 6004 one item
  (7001, 'Water_Bottle', 0, 0, 0, 6001, NULL),
  (7002, 'Water_Bottle', 0, 0, 0, 6001, NULL),
  (7003, 'BP_Backpack_Small', 0, 0, 0, 6001, NULL),
  (7004, 'Apple', 0, 0, 0, 7003, NULL),
  (7005, 'Gasoline_Canister', 0, 0, 0, 6004, NULL),
  -- Alpha's character with gear and a bank card; a second card lies on the ground
  (10001, 'BP_Prisoner_ES', 111000, 95000, 100, NULL, NULL),
  (10101, 'Jacket_Leather', 0, 0, 0, NULL, 10001),
  (10102, 'Boots_Hiking', 0, 0, 0, NULL, 10001),
  (11001, 'BP_BankCard_Gold', 0, 0, 0, NULL, 10001),
  (11002, 'BP_BankCard_Classic', 50000, 60000, 10, NULL, NULL),
  (11003, 'BP_BankCard_Starter', 0, 0, 0, NULL, NULL);
INSERT INTO vehicle_spawner VALUES
  ('Vehicle:BPC_Rager', 5001, 1765400000),
  ('Vehicle:BPC_Rager', 5002, 1765300000),
  ('Vehicle:BPC_Laika', 5003, 1765200000),
  ('Vehicle:BPC_Dirtbike', 5004, 1765100000),
  ('Vehicle:BPC_Rager', 5005, 1765000000),
  ('Vehicle:BPC_Laika', 5006, 1764900000),
  ('Vehicle:BPC_Cruiser', 5007, 1764800000),
  ('Vehicle:BPC_Laika', 5008, 1764700000),
  ('Vehicle:BPC_MountainBike', 5009, 1764600000);
INSERT INTO vehicle_entity VALUES
  (5001, 6001), (5002, 6002), (5003, 6003), (5004, 6004), (5005, 6005),
  (5006, 6006), (5007, 6007), (5008, 6008), (5009, 6009);

INSERT INTO survival_stats VALUES (1, 10, 4, 500), (2, 3, 7, 200), (4, 25, 5, 1500);
INSERT INTO prisoner VALUES
  (1, 1, '2026-11-30T20:15:00Z'),
  (2, 1, '2026-12-05T18:00:00Z'),
  (3, 2, '2026-12-02T12:00:00Z');
INSERT INTO prisoner_entity VALUES (10001, 2);

INSERT INTO bank_account_registry VALUES (1, 1, 'DE-0001'), (2, 2, 'DE-0002'), (3, 4, 'DE-0004');
INSERT INTO bank_account_registry_currencies VALUES
  (1, 1, 15000), (1, 2, 25),
  (2, 1, 300), (2, 2, 2),
  (3, 1, 99000), (3, 2, 140);
INSERT INTO bank_account_registry_cards VALUES (1, 11001, 'Gold'), (1, 11002, 'Classic'), (3, 11003, 'Starter');

INSERT INTO elevated_users VALUES ('76561198000000001'), ('76561198000000099');
