-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `invGroups`;
CREATE TABLE `invGroups` (
  `groupID` int(11) NOT NULL,
  `categoryID` int(11) NOT NULL,
  `groupName` varchar(100) DEFAULT NULL,
  `published` tinyint(1) DEFAULT NULL,
  KEY `ix_invGroups_groupID` (`groupID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `invGroups` WRITE;
INSERT INTO `invGroups` VALUES (18,4,'Mineral',1),(25,6,'Frigate',1),(105,9,'Frigate Blueprint',1),(332,17,'Tool',1),(356,9,'Tool Blueprint',1),(460,25,'Scordite',1),(462,25,'Veldspar',1),(1032,42,'Planet Liquid-Gas',1),(1042,43,'Basic Commodities - Tier 1',1),(1034,43,'Refined Commodities - Tier 2',1);
UNLOCK TABLES;
