-- Stand-in for the game server's auth database: only the tables and columns that the API's SQL
-- reads and writes, in the server's own names. Loaded by stubs/db/start.sh.

CREATE TABLE IF NOT EXISTS `realmlist` (
  `id`                         INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `name`                       VARCHAR(32)  NOT NULL DEFAULT '',
  `project_shortname`          VARCHAR(32)  NOT NULL DEFAULT '',
  `address`                    VARCHAR(255) NOT NULL DEFAULT '127.0.0.1',
  `port`                       SMALLINT UNSIGNED NOT NULL DEFAULT 8085,
  `gamePort`                   SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `gamebuild`                  INT UNSIGNED NOT NULL DEFAULT 0,
  `gamebuild_min`              INT UNSIGNED NOT NULL DEFAULT 0,
  `gamebuild_max`              INT UNSIGNED NOT NULL DEFAULT 0,
  `icon`                       TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `flag`                       TINYINT UNSIGNED NOT NULL DEFAULT 2,
  `realmflags`                 TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `timezone`                   TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `allowedSecurityLevel`       TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `population`                 FLOAT NOT NULL DEFAULT 0,
  `project_enabled`            TINYINT UNSIGNED NOT NULL DEFAULT 1,
  `project_hidden`             TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `project_rates_min`          INT UNSIGNED NOT NULL DEFAULT 1,
  `project_rates_max`          INT UNSIGNED NOT NULL DEFAULT 1,
  `project_chat_enabled`       TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `project_statistics_enabled` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `realmcharacters` (
  `realmid`  INT UNSIGNED NOT NULL,
  `acctid`   INT UNSIGNED NOT NULL,
  `numchars` TINYINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (`realmid`, `acctid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Carries the password columns of every scheme the API reads: sha_pass_hash (hex), salt/verifier
-- (binary SRP6) and s/v (hex-string SRP6); a server's own layout has one set of them.
CREATE TABLE IF NOT EXISTS `account` (
  `id`                INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `username`          VARCHAR(32)  NOT NULL DEFAULT '',
  `sha_pass_hash`     VARCHAR(40)  NOT NULL DEFAULT '',
  `salt`              BINARY(32)   NULL DEFAULT NULL,
  `verifier`          BINARY(32)   NULL DEFAULT NULL,
  `s`                 VARCHAR(64)  NOT NULL DEFAULT '',
  `v`                 VARCHAR(64)  NOT NULL DEFAULT '',
  `email`             VARCHAR(255) NOT NULL DEFAULT '',
  `reg_mail`          VARCHAR(255) NOT NULL DEFAULT '',
  `joindate`          TIMESTAMP    NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `last_ip`           VARCHAR(15)  NOT NULL DEFAULT '127.0.0.1',
  `last_login`        TIMESTAMP    NULL DEFAULT NULL,
  `expansion`         TINYINT UNSIGNED NOT NULL DEFAULT 2,
  `battlenet_account` INT UNSIGNED NULL DEFAULT NULL,
  `battlenet_index`   TINYINT UNSIGNED NULL DEFAULT NULL,
  PRIMARY KEY (`id`),
  UNIQUE KEY `idx_username` (`username`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `battlenet_accounts` (
  `id`            INT UNSIGNED NOT NULL AUTO_INCREMENT,
  `email`         VARCHAR(320) NOT NULL,
  `sha_pass_hash` VARCHAR(64)  NOT NULL DEFAULT '',
  `balans`        INT UNSIGNED NOT NULL DEFAULT 0,
  `karma`         INT UNSIGNED NOT NULL DEFAULT 0,
  `donate`        INT UNSIGNED NOT NULL DEFAULT 0,
  `activate`      TINYINT UNSIGNED NOT NULL DEFAULT 1,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
