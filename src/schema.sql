-- BrineLix app database schema (embedded as BrineLix.schema.sql, run by Db.EnsureSchema on every start)
-- Rules: every statement ends with a semicolon at line end, and no other line does; comments are whole lines only.
-- Keys stay within the MyISAM 1000-byte limit (utf8mb4: at most 250 characters of text per key).
-- Later upgrades are only single-column ADD COLUMN lines; any error other than Duplicate column aborts the run.

-- Key/value settings (Db.Setting, Db.SaveSetting, Seed, CrystalBinding)
CREATE TABLE IF NOT EXISTS `settings` (
  `k` VARCHAR(100) NOT NULL,
  `v` MEDIUMTEXT NULL,
  PRIMARY KEY (`k`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Service event log (Db.Log, LogPage, DashboardPage, WatchCheck)
CREATE TABLE IF NOT EXISTS `service_log` (
  `id` BIGINT NOT NULL AUTO_INCREMENT,
  `at` DATETIME NOT NULL,
  `level` VARCHAR(10) NOT NULL DEFAULT 'info',
  `text` TEXT NULL,
  PRIMARY KEY (`id`),
  KEY `ix_log_at` (`at`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Watched operation types (OpType, Watcher, CrystalPreset, OperationsPage)
CREATE TABLE IF NOT EXISTS `op_types` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `code` VARCHAR(64) NOT NULL,
  `name` VARCHAR(150) NOT NULL,
  `enabled` TINYINT NOT NULL DEFAULT 0,
  `sort` INT NOT NULL DEFAULT 0,
  `list_sql` MEDIUMTEXT NULL,
  `lines_sql` MEDIUMTEXT NULL,
  `watch_days` INT NOT NULL DEFAULT 3,
  `watch_lines` TINYINT NOT NULL DEFAULT 0,
  `baseline_at` DATETIME NULL,
  `hidden` TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  UNIQUE KEY `ux_op_code` (`code`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Message templates, one per operation, event and audience
CREATE TABLE IF NOT EXISTS `templates` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `op_code` VARCHAR(64) NOT NULL,
  `event` VARCHAR(10) NOT NULL,
  `audience` VARCHAR(10) NOT NULL,
  `enabled` TINYINT NOT NULL DEFAULT 0,
  `format` VARCHAR(10) NOT NULL DEFAULT 'both',
  `body` TEXT NULL,
  PRIMARY KEY (`id`),
  UNIQUE KEY `ux_tpl` (`op_code`, `event`, `audience`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Admin phone numbers and what each one receives
CREATE TABLE IF NOT EXISTS `admins` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(100) NOT NULL,
  `phone` VARCHAR(30) NOT NULL,
  `active` TINYINT NOT NULL DEFAULT 1,
  `reports` TINYINT NOT NULL DEFAULT 0,
  `alerts` TINYINT NULL DEFAULT 1,
  `stock_all` TINYINT NOT NULL DEFAULT 0,
  `ops` TEXT NULL,
  `ops_off` TEXT NULL,
  `events` VARCHAR(50) NULL,
  `branches` VARCHAR(255) NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Outbox and history; id must stay the only unique key (messages_archive is copied from it)
CREATE TABLE IF NOT EXISTS `messages` (
  `id` BIGINT NOT NULL AUTO_INCREMENT,
  `created_at` DATETIME NOT NULL,
  `kind` VARCHAR(20) NOT NULL,
  `op_code` VARCHAR(64) NULL,
  `event` VARCHAR(10) NULL,
  `ref_no` VARCHAR(255) NULL,
  `audience` VARCHAR(10) NULL,
  `recipient` VARCHAR(100) NULL,
  `phone` VARCHAR(30) NOT NULL,
  `format` VARCHAR(10) NOT NULL DEFAULT 'text',
  `body` MEDIUMTEXT NULL,
  `image` LONGBLOB NULL,
  `file_name` VARCHAR(150) NULL,
  `status` VARCHAR(10) NOT NULL DEFAULT 'pending',
  `attempts` INT NOT NULL DEFAULT 0,
  `next_try` DATETIME NULL,
  `sent_at` DATETIME NULL,
  `last_error` TEXT NULL,
  `schedule_id` INT NULL,
  `wa_id` VARCHAR(100) NULL,
  `wa_status` TINYINT NOT NULL DEFAULT 0,
  `via` VARCHAR(10) NULL,
  PRIMARY KEY (`id`),
  KEY `ix_msg_created` (`created_at`),
  KEY `ix_msg_status` (`status`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Last seen state of each watched document (Watcher upserts on the primary key)
CREATE TABLE IF NOT EXISTS `snapshots` (
  `op_code` VARCHAR(64) NOT NULL,
  `ref_id` VARCHAR(100) NOT NULL,
  `op_date` DATETIME NULL,
  `hash` CHAR(32) NOT NULL,
  `data` MEDIUMTEXT NULL,
  `seen_at` DATETIME NULL,
  PRIMARY KEY (`op_code`, `ref_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Scheduled report jobs; at_time and day_start are HH:mm text
CREATE TABLE IF NOT EXISTS `schedules` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(150) NOT NULL,
  `enabled` TINYINT NOT NULL DEFAULT 0,
  `freq` VARCHAR(10) NOT NULL DEFAULT 'daily',
  `at_time` VARCHAR(5) NOT NULL DEFAULT '23:30',
  `weekday` TINYINT NOT NULL DEFAULT 0,
  `monthday` TINYINT NOT NULL DEFAULT 1,
  `reports` TEXT NULL,
  `format` VARCHAR(10) NOT NULL DEFAULT 'both',
  `recipients` TEXT NULL,
  `day_start` VARCHAR(5) NULL,
  `last_run` DATETIME NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Alerts already sent, by key (INSERT IGNORE)
CREATE TABLE IF NOT EXISTS `alerts_log` (
  `k` VARCHAR(250) NOT NULL,
  `kind` VARCHAR(100) NULL,
  `text` TEXT NULL,
  `created_at` DATETIME NULL,
  PRIMARY KEY (`k`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Last seen selling price of each accounting item (price alert)
CREATE TABLE IF NOT EXISTS `price_watch` (
  `it_id` BIGINT NOT NULL,
  `price` DECIMAL(24,6) NULL,
  `updated_at` DATETIME NULL,
  PRIMARY KEY (`it_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Debt reminders already sent, one row per invoice or account key and stage (INSERT IGNORE)
CREATE TABLE IF NOT EXISTS `reminders_log` (
  `inv_id` VARCHAR(64) NOT NULL,
  `stage` VARCHAR(20) NOT NULL,
  `acc_id` VARCHAR(32) NULL,
  `sent_at` DATETIME NULL,
  UNIQUE KEY `ux_rem` (`inv_id`, `stage`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Birthday greetings already sent, keyed birth|customer|year (INSERT IGNORE)
CREATE TABLE IF NOT EXISTS `greet_log` (
  `k` VARCHAR(190) NOT NULL,
  `sent_at` DATETIME NULL,
  PRIMARY KEY (`k`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Dated occasion greetings (GreetingsPage, OccasionDialog)
CREATE TABLE IF NOT EXISTS `occasions` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(150) NOT NULL,
  `day` DATE NOT NULL,
  `body` TEXT NULL,
  `format` VARCHAR(10) NULL,
  `image` MEDIUMBLOB NULL,
  `target` VARCHAR(20) NULL,
  `enabled` TINYINT NOT NULL DEFAULT 1,
  `sent_at` DATETIME NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Incoming WhatsApp messages and the auto-reply taken (INSERT IGNORE on via and seq)
CREATE TABLE IF NOT EXISTS `inbox` (
  `id` BIGINT NOT NULL AUTO_INCREMENT,
  `via` VARCHAR(10) NOT NULL,
  `seq` BIGINT NOT NULL,
  `at` DATETIME NULL,
  `phone` VARCHAR(64) NULL,
  `name` VARCHAR(100) NULL,
  `text` TEXT NULL,
  `action` VARCHAR(30) NULL,
  `customer` VARCHAR(150) NULL,
  PRIMARY KEY (`id`),
  UNIQUE KEY `ux_inbox` (`via`, `seq`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Numbers that asked not to be messaged (normalised digits)
CREATE TABLE IF NOT EXISTS `optout` (
  `phone` VARCHAR(30) NOT NULL,
  `name` VARCHAR(150) NULL,
  `created_at` DATETIME NULL,
  PRIMARY KEY (`phone`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Named phone lists imported for campaigns
CREATE TABLE IF NOT EXISTS `contacts` (
  `list_name` VARCHAR(100) NOT NULL,
  `phone` VARCHAR(30) NOT NULL,
  `name` VARCHAR(150) NULL,
  `created_at` DATETIME NULL,
  PRIMARY KEY (`list_name`, `phone`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Upgrades for databases made by earlier versions (a Duplicate column error is skipped)
ALTER TABLE `admins` ADD COLUMN `stock_all` TINYINT NOT NULL DEFAULT 0;
ALTER TABLE `admins` ADD COLUMN `alerts` TINYINT NULL DEFAULT 1;
ALTER TABLE `schedules` ADD COLUMN `day_start` VARCHAR(5) NULL;
ALTER TABLE `op_types` ADD COLUMN `hidden` TINYINT NOT NULL DEFAULT 0;
