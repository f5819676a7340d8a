-- Stand-in for the clean LansaTia database: the schema the web installer (np_install.php, phase 4)
-- installs, also served by the update server stand-in as the clean database download.
CREATE TABLE IF NOT EXISTS `serversetup` (
  `definename` varchar(64) NOT NULL,
  `definevalue` text NOT NULL,
  PRIMARY KEY (`definename`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT INTO `serversetup` (`definename`, `definevalue`) VALUES ('np_build', '100');

CREATE TABLE IF NOT EXISTS `zones` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `name` varchar(64) NOT NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT INTO `zones` (`name`) VALUES ('Default');

CREATE TABLE IF NOT EXISTS `users` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `login` varchar(64) NOT NULL,
  `password` char(64) NOT NULL,
  PRIMARY KEY (`id`),
  UNIQUE KEY `login` (`login`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT INTO `users` (`login`, `password`) VALUES ('admin', SHA2('pass', 256));
