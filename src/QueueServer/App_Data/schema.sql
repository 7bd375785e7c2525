-- QueueServer's database: its user, the tables that the code names and one procedure for each
-- procedure name that it calls, with the parameters it passes and the columns it reads, in that order.
-- A name that the hub builds with an office id (create_queue_1_tables) gets that number as its first
-- argument; the rest of a statement's text after its name comes next, as one text.
CREATE DATABASE IF NOT EXISTS queueserver CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'queue'@'127.0.0.1' IDENTIFIED BY 'queue-pass';
CREATE USER IF NOT EXISTS 'queue'@'localhost' IDENTIFIED BY 'queue-pass';
GRANT ALL PRIVILEGES ON queueserver.* TO 'queue'@'127.0.0.1';
GRANT ALL PRIVILEGES ON queueserver.* TO 'queue'@'localhost';
USE queueserver;

CREATE TABLE IF NOT EXISTS users (
  Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(32) NOT NULL UNIQUE,
  Name VARCHAR(100) NOT NULL DEFAULT '',
  Role TINYINT UNSIGNED NOT NULL DEFAULT 0,
  Office TINYINT UNSIGNED NOT NULL DEFAULT 0,
  Password CHAR(32) NOT NULL DEFAULT ''
);
-- The first administrator: code admin, password admin. Change it after the first login.
INSERT IGNORE INTO users (Id, Code, Name, Role, Office, Password) VALUES (1, 'admin', 'Administrator', 1, 0, md5('admin'));

CREATE TABLE IF NOT EXISTS offices (
  Id TINYINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL DEFAULT '',
  Code VARCHAR(16) NOT NULL DEFAULT '',
  MaxNo INT UNSIGNED NOT NULL DEFAULT 0,
  State TINYINT UNSIGNED NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS check_device (
  id VARCHAR(64) PRIMARY KEY,
  roleid TINYINT UNSIGNED NOT NULL DEFAULT 0,
  officeid TINYINT UNSIGNED NOT NULL DEFAULT 0,
  officename VARCHAR(100) NOT NULL DEFAULT '',
  lane VARCHAR(32) NOT NULL DEFAULT '',
  queueid INT UNSIGNED NOT NULL DEFAULT 0,
  ed INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS settings (
  Name VARCHAR(64) PRIMARY KEY,
  Value TEXT
);

-- Today's ticket of a person who took one with a card.
CREATE TABLE IF NOT EXISTS person_tickets (
  Person INT UNSIGNED PRIMARY KEY,
  Office SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  Date INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS action_history (
  Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  UserId INT UNSIGNED NOT NULL DEFAULT 0,
  UserType TINYINT UNSIGNED NOT NULL DEFAULT 0,
  FormId TINYINT UNSIGNED NOT NULL DEFAULT 0,
  ActionId TINYINT UNSIGNED NOT NULL DEFAULT 0,
  ActionInfo TEXT,
  Created TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS sys_trannos (
  TranType TINYINT UNSIGNED NOT NULL,
  StationId SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  TranNo INT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (TranType, StationId)
);

CREATE TABLE IF NOT EXISTS trans (
  Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  TranNo INT UNSIGNED NOT NULL DEFAULT 0,
  StationId SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  User SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  Code VARCHAR(32) NOT NULL DEFAULT '',
  Name VARCHAR(100) NOT NULL DEFAULT ''
);

-- The lines of a transaction: they reference products, and a product that they reference can't be deleted.
CREATE TABLE IF NOT EXISTS tran_lines (
  TranId INT UNSIGNED NOT NULL,
  ProductId INT UNSIGNED NOT NULL,
  Qty INT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS tbl_signatory (
  UserId INT UNSIGNED NOT NULL,
  UserType TINYINT UNSIGNED NOT NULL,
  ActForm TINYINT UNSIGNED NOT NULL,
  Seq TINYINT UNSIGNED NOT NULL,
  Name VARCHAR(100) NOT NULL DEFAULT '',
  Position VARCHAR(100) NOT NULL DEFAULT '',
  Suffix VARCHAR(100) NOT NULL DEFAULT '',
  Type SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (UserId, UserType, ActForm, Seq)
);

CREATE TABLE IF NOT EXISTS autho (
  Id INT UNSIGNED PRIMARY KEY,
  Role TINYINT UNSIGNED NOT NULL DEFAULT 0,
  Password CHAR(32) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS isto (
  Id INT UNSIGNED NOT NULL,
  TableName VARCHAR(64) NOT NULL,
  Destination VARCHAR(255) NOT NULL DEFAULT '',
  PRIMARY KEY (Id, TableName)
);

CREATE TABLE IF NOT EXISTS upload_errors (
  Id INT PRIMARY KEY,
  Error TEXT
);

CREATE TABLE IF NOT EXISTS images (
  Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  FileName VARCHAR(255) NOT NULL DEFAULT ''
);

-- The store's records that the table API works on (Product and Dept).
CREATE TABLE IF NOT EXISTS products (
  Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(32) NOT NULL DEFAULT '',
  Name VARCHAR(100) NOT NULL DEFAULT '',
  CodeBar VARCHAR(13) NOT NULL DEFAULT '',
  Parent INT UNSIGNED NOT NULL DEFAULT 0,
  Price DECIMAL(12,2) NOT NULL DEFAULT 0,
  Mark SMALLINT NOT NULL DEFAULT 0,
  MarkUser INT UNSIGNED NOT NULL DEFAULT 0,
  ActiveFlag TINYINT NOT NULL DEFAULT 1,
  LastChangeDate DATE NULL,
  LastChangeTime DATETIME NULL,
  ChangeUserId INT UNSIGNED NULL
);

CREATE TABLE IF NOT EXISTS depts (
  Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(32) NOT NULL DEFAULT '',
  Name VARCHAR(100) NOT NULL DEFAULT '',
  CodeBar VARCHAR(13) NOT NULL DEFAULT ''
);

DELIMITER //
CREATE OR REPLACE PROCEDURE select_clients()
  SELECT id, roleid, officeid, officename, lane, queueid, ed FROM check_device //
CREATE OR REPLACE PROCEDURE save_client(p_id VARCHAR(64), p_roleid TINYINT UNSIGNED, p_officeid TINYINT UNSIGNED, p_officename VARCHAR(100), p_lane VARCHAR(32), p_queueid INT UNSIGNED, p_time INT)
  REPLACE INTO check_device (id, roleid, officeid, officename, lane, queueid, ed) VALUES (p_id, p_roleid, p_officeid, p_officename, p_lane, p_queueid, p_time) //
CREATE OR REPLACE PROCEDURE close_counter(p_id VARCHAR(64))
  UPDATE check_device SET queueid = 0 WHERE id = p_id //
CREATE OR REPLACE PROCEDURE update_counter(p_id VARCHAR(64), p_queueid INT UNSIGNED)
  UPDATE check_device SET queueid = p_queueid WHERE id = p_id //
CREATE OR REPLACE PROCEDURE select_login(p_code VARCHAR(32), p_password VARCHAR(100))
  SELECT u.Id, u.Role, u.Office, IFNULL(o.Name, ''), IFNULL(o.Code, '') FROM users u LEFT JOIN offices o ON o.Id = u.Office
   WHERE u.Code = p_code AND u.Password = md5(p_password) //
CREATE OR REPLACE PROCEDURE insert_user(p_no INT UNSIGNED, p_code VARCHAR(32), p_name VARCHAR(100), p_role TINYINT UNSIGNED, p_office SMALLINT UNSIGNED, p_password CHAR(32))
  INSERT INTO users (Code, Name, Role, Office, Password) VALUES (p_code, p_name, p_role, p_office, p_password) //
CREATE OR REPLACE PROCEDURE update_user(p_no INT UNSIGNED, p_code VARCHAR(32), p_name VARCHAR(100), p_role TINYINT UNSIGNED, p_office SMALLINT UNSIGNED, p_password CHAR(32))
  UPDATE users SET Code = p_code, Name = p_name, Role = p_role, Office = p_office,
    Password = IF(p_password = md5(''), Password, p_password) WHERE Id = p_no //
CREATE OR REPLACE PROCEDURE delete_user(p_no INT UNSIGNED)
  DELETE FROM users WHERE Id = p_no //
CREATE OR REPLACE PROCEDURE reset_password(p_no INT UNSIGNED, p_password CHAR(32))
  UPDATE users SET Password = p_password WHERE Id = p_no //
CREATE OR REPLACE PROCEDURE insert_office(p_no SMALLINT UNSIGNED, p_name VARCHAR(100), p_code VARCHAR(16), p_maxno INT UNSIGNED, p_state TINYINT UNSIGNED)
  INSERT INTO offices (Name, Code, MaxNo, State) VALUES (p_name, p_code, p_maxno, p_state) //
CREATE OR REPLACE PROCEDURE update_office(p_no SMALLINT UNSIGNED, p_name VARCHAR(100), p_code VARCHAR(16), p_maxno INT UNSIGNED, p_state TINYINT UNSIGNED)
  UPDATE offices SET Name = p_name, Code = p_code, MaxNo = p_maxno, State = p_state WHERE Id = p_no //
CREATE OR REPLACE PROCEDURE update_office_state(p_no SMALLINT UNSIGNED, p_state TINYINT UNSIGNED)
  UPDATE offices SET State = p_state WHERE Id = p_no //
CREATE OR REPLACE PROCEDURE delete_office(p_no SMALLINT UNSIGNED)
  DELETE FROM offices WHERE Id = p_no //
CREATE OR REPLACE PROCEDURE select_offices()
  SELECT Id, Name, Code, MaxNo FROM offices ORDER BY Id //
CREATE OR REPLACE PROCEDURE select_office_by_code(p_code VARCHAR(16))
  SELECT Id FROM offices WHERE Code = p_code //
CREATE OR REPLACE PROCEDURE select_board_offices()
  SELECT Id, Name, Code, MaxNo, State FROM offices ORDER BY Id //
CREATE OR REPLACE PROCEDURE select_board_queue()
  SELECT queueid, lane, officename, officeid, roleid FROM check_device WHERE queueid > 0 ORDER BY officeid, lane //
CREATE OR REPLACE PROCEDURE clear_person_ticket(p_person INT UNSIGNED, p_date INT)
  DELETE FROM person_tickets WHERE Person = p_person AND Date = p_date //
CREATE OR REPLACE PROCEDURE SEL_SIGNATORIES(p_user_id INT UNSIGNED, p_user_type TINYINT UNSIGNED, p_act_form VARCHAR(10))
  SELECT Seq, Name, Position, Suffix, Type FROM tbl_signatory
   WHERE UserId = p_user_id AND UserType = p_user_type AND ActForm = p_act_form ORDER BY Seq //
CREATE OR REPLACE PROCEDURE select_setting(p_text TEXT)
  SELECT Value FROM settings WHERE Name = SUBSTRING_INDEX(p_text, ' ', 1) //
CREATE OR REPLACE PROCEDURE update_setting(p_text TEXT, p_value TEXT)
  REPLACE INTO settings (Name, Value) VALUES (SUBSTRING_INDEX(p_text, ' ', 1), p_value) //

-- The queue: each office's tickets are in their own table queue_<office>, so that its ids run on their own.
CREATE OR REPLACE PROCEDURE create_queue_tables(p_office SMALLINT UNSIGNED)
  EXECUTE IMMEDIATE CONCAT('CREATE TABLE IF NOT EXISTS queue_', p_office, ' (
    id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, person INT UNSIGNED NOT NULL DEFAULT 0,
    cardtype TINYINT UNSIGNED NOT NULL DEFAULT 0, date INT NOT NULL, ticket VARCHAR(16) NOT NULL DEFAULT '''',
    lane VARCHAR(32) NOT NULL DEFAULT '''', counter SMALLINT UNSIGNED NOT NULL DEFAULT 0,
    called INT NULL, flag INT NOT NULL DEFAULT 0, state TINYINT UNSIGNED NOT NULL DEFAULT 0, KEY (date))') //
CREATE OR REPLACE PROCEDURE create_queue_waiting(p_office SMALLINT UNSIGNED)
  CALL create_queue_tables(p_office) //
CREATE OR REPLACE PROCEDURE insert_ticket_entry(p_office SMALLINT UNSIGNED, p_person INT UNSIGNED, p_type TINYINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('INSERT INTO queue_', p_office, ' (person, cardtype, date) VALUES (?, ?, ?)')
    USING p_person, p_type, p_date //
CREATE OR REPLACE PROCEDURE select_issued_first(p_office SMALLINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT id FROM queue_', p_office, ' WHERE date = ? ORDER BY id LIMIT 1') USING p_date //
CREATE OR REPLACE PROCEDURE select_issued_last(p_office SMALLINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT id FROM queue_', p_office, ' WHERE date = ? ORDER BY id DESC LIMIT 1') USING p_date //
CREATE OR REPLACE PROCEDURE update_queue_ticket(p_office SMALLINT UNSIGNED, p_ticket VARCHAR(16), p_no INT UNSIGNED)
  EXECUTE IMMEDIATE CONCAT('UPDATE queue_', p_office, ' SET ticket = ? WHERE id = ?') USING p_ticket, p_no //
-- Today's first waiting ticket: its id, its ticket, the id of the waiting ticket after it (or 0), its state.
CREATE OR REPLACE PROCEDURE select_call_state(p_office SMALLINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT q.id, q.ticket, IFNULL((SELECT MIN(n.id) FROM queue_', p_office,
    ' n WHERE n.date = q.date AND n.id > q.id AND n.called IS NULL AND n.state = 0), 0), q.state FROM queue_', p_office,
    ' q WHERE q.date = ? AND q.called IS NULL AND q.state = 0 ORDER BY q.id LIMIT 1') USING p_date //
CREATE OR REPLACE PROCEDURE update_queue_call(p_office SMALLINT UNSIGNED, p_lane VARCHAR(32), p_flag INT, p_counter SMALLINT UNSIGNED, p_no INT UNSIGNED)
  EXECUTE IMMEDIATE CONCAT('UPDATE queue_', p_office, ' SET lane = ?, flag = ?, counter = ?, called = TIME_TO_SEC(CURTIME()) WHERE id = ?')
    USING p_lane, p_flag, p_counter, p_no //
CREATE OR REPLACE PROCEDURE select_called_first(p_office SMALLINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT id, called FROM queue_', p_office, ' WHERE date = ? AND called IS NOT NULL ORDER BY id LIMIT 1') USING p_date //
CREATE OR REPLACE PROCEDURE select_called_last(p_office SMALLINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT id, called FROM queue_', p_office, ' WHERE date = ? AND called IS NOT NULL ORDER BY id DESC LIMIT 1') USING p_date //
CREATE OR REPLACE PROCEDURE select_owner_ticket(p_office SMALLINT UNSIGNED, p_no INT UNSIGNED)
  EXECUTE IMMEDIATE CONCAT('SELECT person, cardtype FROM queue_', p_office, ' WHERE id = ?') USING p_no //
-- The person's ticket of the day (person_tickets) in the office's queue: its id, the lane that called it, the ticket.
CREATE OR REPLACE PROCEDURE select_ticket_join_where(p_office SMALLINT UNSIGNED, p_ticket_office SMALLINT UNSIGNED, p_person INT UNSIGNED, p_type TINYINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT q.id, q.lane, q.ticket FROM person_tickets p JOIN queue_', p_office,
    ' q ON q.person = p.Person AND q.date = p.Date WHERE p.Office = ? AND p.Person = ? AND q.cardtype = ? AND p.Date = ?
     AND q.state = 0 ORDER BY q.id DESC LIMIT 1') USING p_ticket_office, p_person, p_type, p_date //
CREATE OR REPLACE PROCEDURE update_queue_cancel(p_office SMALLINT UNSIGNED, p_person INT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('UPDATE queue_', p_office, ' SET state = 1 WHERE person = ? AND date = ? AND called IS NULL')
    USING p_person, p_date //
CREATE OR REPLACE PROCEDURE select_waiting_count(p_office SMALLINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT COUNT(*) FROM queue_', p_office, ' WHERE date = ? AND called IS NULL AND state = 0') USING p_date //
-- Today's tickets of the office: the ticket, the lane that called it and when (HH:MM), or blanks.
CREATE OR REPLACE PROCEDURE select_queue_list(p_office SMALLINT UNSIGNED, p_date INT)
  EXECUTE IMMEDIATE CONCAT('SELECT ticket, lane, IFNULL(TIME_FORMAT(SEC_TO_TIME(called), ''%H:%i''), '''') FROM queue_', p_office,
    ' WHERE date = ? AND state = 0 ORDER BY id') USING p_date //
CREATE OR REPLACE PROCEDURE select_ticket(p_person INT UNSIGNED)
  SELECT Office FROM person_tickets WHERE Person = p_person //
CREATE OR REPLACE PROCEDURE insert_ticket(p_person INT UNSIGNED, p_office SMALLINT UNSIGNED)
  INSERT INTO person_tickets (Person, Office, Date) VALUES (p_person, p_office, DATE_FORMAT(CURDATE(), '%Y%m%d')) //
CREATE OR REPLACE PROCEDURE update_ticket(p_person INT UNSIGNED, p_office SMALLINT UNSIGNED)
  UPDATE person_tickets SET Office = p_office, Date = DATE_FORMAT(CURDATE(), '%Y%m%d') WHERE Person = p_person //
CREATE OR REPLACE PROCEDURE select_office(p_person INT UNSIGNED)
  SELECT Office FROM person_tickets WHERE Person = p_person AND Date = DATE_FORMAT(CURDATE(), '%Y%m%d') //

-- The card commands: they read the school records (stubs/sias.sql stands in for them). The first
-- argument is the rest of the hub's text (the connection and the card tables), which they leave unread.
CREATE OR REPLACE PROCEDURE select_card(p_text TEXT, p_rand BIGINT UNSIGNED)
  SELECT p.Id, p.Code, p.Name, c.SerialNo, IFNULL(f.No, 0), IFNULL(f.FileName, '') FROM sias_cards c
    JOIN sias_persons p ON p.Id = c.Person LEFT JOIN sias_photos f ON f.Person = p.Id WHERE c.RandNo = p_rand ORDER BY f.No LIMIT 1 //
CREATE OR REPLACE PROCEDURE select_card_info(p_text TEXT, p_rand BIGINT UNSIGNED)
  SELECT p.Id, p.Code, p.Name FROM sias_cards c JOIN sias_persons p ON p.Id = c.Person WHERE c.RandNo = p_rand //
CREATE OR REPLACE PROCEDURE select_photos(p_text TEXT, p_person INT UNSIGNED)
  SELECT Photo FROM sias_photos WHERE Person = p_person ORDER BY No //
CREATE OR REPLACE PROCEDURE select_contact_instance(p_text TEXT, p_person INT UNSIGNED)
  SELECT Mobile FROM sias_contacts WHERE Person = p_person AND Instance = 1 //
CREATE OR REPLACE PROCEDURE select_contact_default(p_text TEXT, p_person INT UNSIGNED)
  SELECT Mobile FROM sias_contacts WHERE Person = p_person AND Instance = 0 //
CREATE OR REPLACE PROCEDURE select_balance(p_text TEXT, p_person INT UNSIGNED)
  SELECT Balance FROM sias_balances WHERE Person = p_person //
CREATE OR REPLACE PROCEDURE select_credit(p_text TEXT, p_person INT UNSIGNED)
  SELECT Credit FROM pos_credits WHERE Person = p_person //
CREATE OR REPLACE PROCEDURE select_account(p_text TEXT, p_person INT UNSIGNED)
  SELECT Account FROM sias_accounts WHERE Person = p_person //
-- The amount and the days since of each unpaid invoice of the account after the date, oldest first.
CREATE OR REPLACE PROCEDURE select_invoices(p_text TEXT, p_account INT UNSIGNED, p_date INT)
  SELECT Amount, DATEDIFF(CURDATE(), STR_TO_DATE(Date, '%Y%m%d')) FROM sias_invoices
   WHERE Account = p_account AND Paid = 0 AND Date > p_date ORDER BY Date //
CREATE OR REPLACE PROCEDURE select_ledger(p_text TEXT, p_person INT UNSIGNED)
  SELECT DocNo, DocType, PerCd, Date, Amount FROM sias_ledger WHERE Person = p_person ORDER BY Date, DocNo //
CREATE OR REPLACE PROCEDURE select_ledger_part(p_text TEXT, p_doc INT)
  SELECT Name FROM sias_ledger_parts WHERE DocNo = p_doc //
CREATE OR REPLACE PROCEDURE select_grades(p_text TEXT, p_person INT UNSIGNED)
  SELECT PerCd, Code, Name, ExcAvg, Grade, Units, Remark, PreRem FROM sias_grades WHERE Person = p_person ORDER BY PerCd, Code //
CREATE OR REPLACE PROCEDURE select_term(p_text TEXT, p_person INT UNSIGNED)
  SELECT Term FROM sias_terms WHERE Person = p_person ORDER BY Term DESC LIMIT 1 //
CREATE OR REPLACE PROCEDURE select_schedule(p_text TEXT, p_person INT UNSIGNED, p_term SMALLINT UNSIGNED)
  SELECT ClassId, ClassCd, SubjCode, SubjName, SchNm, CallNm FROM sias_schedules WHERE Person = p_person AND Term = p_term ORDER BY ClassId, SchNm //
CREATE OR REPLACE PROCEDURE select_options(p_text TEXT)
  SELECT Name, Value FROM sias_options ORDER BY Name //
DELIMITER ;
