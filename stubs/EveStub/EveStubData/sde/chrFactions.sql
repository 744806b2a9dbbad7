-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `chrFactions`;
CREATE TABLE `chrFactions` (
  `factionID` int(11) NOT NULL,
  `factionName` varchar(100) DEFAULT NULL,
  KEY `ix_chrFactions_factionID` (`factionID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `chrFactions` WRITE;
INSERT INTO `chrFactions` VALUES (500001,'Caldari State'),(500004,'Gallente Federation');
UNLOCK TABLES;
