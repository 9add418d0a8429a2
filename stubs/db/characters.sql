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

-- The shop: mail written straight into the mailbox (body on later lines, itemTextId on TBC), and
-- the home inn an unstuck service sends a character to.
CREATE TABLE IF NOT EXISTS `mail` (
  `id`             INT UNSIGNED NOT NULL,
  `messageType`    TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `stationery`     TINYINT NOT NULL DEFAULT 41,
  `mailTemplateId` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `sender`         INT UNSIGNED NOT NULL DEFAULT 0,
  `receiver`       INT UNSIGNED NOT NULL DEFAULT 0,
  `subject`        LONGTEXT NULL,
  `body`           LONGTEXT NULL,
  `itemTextId`     INT UNSIGNED NOT NULL DEFAULT 0,
  `has_items`      TINYINT UNSIGNED NOT NULL DEFAULT 0,
  `expire_time`    INT UNSIGNED NOT NULL DEFAULT 0,
  `deliver_time`   INT UNSIGNED NOT NULL DEFAULT 0,
  `money`          BIGINT UNSIGNED NOT NULL DEFAULT 0,
  `cod`            BIGINT UNSIGNED NOT NULL DEFAULT 0,
  `checked`        TINYINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `mail_items` (
  `mail_id`       INT UNSIGNED NOT NULL DEFAULT 0,
  `item_guid`     INT UNSIGNED NOT NULL DEFAULT 0,
  `item_template` INT UNSIGNED NOT NULL DEFAULT 0,
  `receiver`      INT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (`item_guid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `character_homebind` (
  `guid`   INT UNSIGNED NOT NULL,
  `mapId`  SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `zoneId` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `posX`   FLOAT NOT NULL DEFAULT 0,
  `posY`   FLOAT NOT NULL DEFAULT 0,
  `posZ`   FLOAT NOT NULL DEFAULT 0,
  PRIMARY KEY (`guid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
