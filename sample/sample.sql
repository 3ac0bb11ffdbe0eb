-- Makes the sample database: sqlite3 sample/sample.db < sample/sample.sql
DROP TABLE IF EXISTS products;
DROP TABLE IF EXISTS makers;
CREATE TABLE makers (id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE products (id INTEGER PRIMARY KEY, maker_id INTEGER, name TEXT, price DECIMAL);
INSERT INTO makers VALUES (1, 'Acme');
INSERT INTO makers VALUES (2, 'O''Brien Tools');
INSERT INTO makers VALUES (3, 'Zenith');
INSERT INTO products VALUES (1, 1, 'Hammer', 12.5);
INSERT INTO products VALUES (2, 1, 'Saw', 20);
INSERT INTO products VALUES (3, 2, 'Wrench', 8);
INSERT INTO products VALUES (4, 2, 'Pliers', 12.5);
INSERT INTO products VALUES (5, 3, 'Drill', 45);
