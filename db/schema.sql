-- The two databases of the CaldeDor web service and the account that Web.config names.
CREATE DATABASE IF NOT EXISTS consul CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS webmail CHARACTER SET utf8mb4;

CREATE USER IF NOT EXISTS 'caldedor'@'localhost' IDENTIFIED BY 'caldedor';
CREATE USER IF NOT EXISTS 'caldedor'@'127.0.0.1' IDENTIFIED BY 'caldedor';
GRANT ALL PRIVILEGES ON consul.* TO 'caldedor'@'localhost', 'caldedor'@'127.0.0.1';
GRANT ALL PRIVILEGES ON webmail.* TO 'caldedor'@'localhost', 'caldedor'@'127.0.0.1';

CREATE TABLE IF NOT EXISTS consul.kus (
  id INT NOT NULL PRIMARY KEY,
  status VARCHAR(10),
  add_info VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS consul.anketa_new (
  p_id INT NOT NULL PRIMARY KEY,
  p_status VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS webmail.users (
  name VARCHAR(100) NOT NULL PRIMARY KEY,
  password VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS webmail.Pochta (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Qaerdan VARCHAR(100),
  Qaerga VARCHAR(100),
  Subject VARCHAR(255),
  filename VARCHAR(255),
  create_date DATETIME,
  file_size BIGINT,
  sent_date DATETIME,
  status INT
);
