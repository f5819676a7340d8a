-- Stand-in database update of the nightly channel, applied by dbupdate.php.
CREATE TABLE IF NOT EXISTS `releasenotes` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `note` varchar(255) NOT NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
INSERT INTO `releasenotes` (`note`) VALUES ('Nightly database update applied');
UPDATE `serversetup` SET `definevalue` = '101' WHERE `definename` = 'np_build';
