-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `crpNPCCorporations`;
CREATE TABLE `crpNPCCorporations` (
  `corporationID` int(11) NOT NULL,
  `corporationName` varchar(100) DEFAULT NULL,
  `tickerName` varchar(100) DEFAULT NULL,
  `factionID` int(11) DEFAULT NULL,
  KEY `ix_crpNPCCorporations_corporationID` (`corporationID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `crpNPCCorporations` WRITE;
INSERT INTO `crpNPCCorporations` VALUES (1000001,'Doomheim','DOOM',NULL),(1000002,'CBD Corporation','CBDC',500001),(1000035,'Caldari Navy','CN',500001),(1000120,'Federation Navy','FN',500004),(1000180,'State Protectorate','SP',500001);
UNLOCK TABLES;
