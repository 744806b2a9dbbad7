-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `industryBlueprints`;
CREATE TABLE `industryBlueprints` (
  `typeID` int(11) NOT NULL,
  `maxProductionLimit` int(11) NOT NULL,
  KEY `ix_industryBlueprints_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `industryBlueprints` WRITE;
INSERT INTO `industryBlueprints` VALUES (691,300),(11477,1000);
UNLOCK TABLES;
