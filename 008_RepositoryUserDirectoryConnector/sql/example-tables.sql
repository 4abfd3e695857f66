-- The two tables the ODBC connector reads, with example rows: a users table (userid, name) and an
-- attributes table (userid, type, value); a row of type Group makes the user a member of that group.
-- Plain SQL that PostgreSQL and MariaDB both take; the example host and the tests load it.
DROP TABLE IF EXISTS udc_attributes;
DROP TABLE IF EXISTS udc_users;
CREATE TABLE udc_users (userid VARCHAR(64) NOT NULL, name VARCHAR(128));
CREATE TABLE udc_attributes (userid VARCHAR(64) NOT NULL, type VARCHAR(64), value VARCHAR(256));
INSERT INTO udc_users (userid, name) VALUES ('alice', 'Alice Adams');
INSERT INTO udc_users (userid, name) VALUES ('Bob', 'Bob Brown');
INSERT INTO udc_users (userid, name) VALUES ('carol', 'Carol Clark');
INSERT INTO udc_attributes (userid, type, value) VALUES ('alice', 'Email', 'alice@example.org');
INSERT INTO udc_attributes (userid, type, value) VALUES ('alice', 'Group', 'Sales');
INSERT INTO udc_attributes (userid, type, value) VALUES ('alice', 'Group', 'Managers');
INSERT INTO udc_attributes (userid, type, value) VALUES ('Bob', 'Group', 'Sales');
INSERT INTO udc_attributes (userid, type, value) VALUES ('Bob', 'Title', NULL);
