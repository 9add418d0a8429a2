-- Stand-in for the game server's characters database, one superset layout loaded into every
-- expansion's characters database: the tables and columns that the API's SQL reads and writes.
-- Loaded by stubs/db/start.sh.

CREATE TABLE IF NOT EXISTS `characters` (
  `guid`       INT UNSIGNED NOT NULL,
  `account`    INT UNSIGNED NOT NULL DEFAULT 0,
  `name`       VARCHAR(12)  NOT NULL DEFAULT '',
  `online`     TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `deleteDate` INT UNSIGNED NULL DEFAULT NULL,
  PRIMARY KEY (`guid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
