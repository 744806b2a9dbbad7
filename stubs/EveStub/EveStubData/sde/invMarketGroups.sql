-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `invMarketGroups`;
CREATE TABLE `invMarketGroups` (
  `marketGroupID` int(11) NOT NULL,
  `parentGroupID` int(11) DEFAULT NULL,
  `marketGroupName` varchar(100) DEFAULT NULL,
  `description` varchar(100) DEFAULT NULL,
  `hasTypes` tinyint(1) DEFAULT NULL,
  KEY `ix_invMarketGroups_marketGroupID` (`marketGroupID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `invMarketGroups` WRITE;
INSERT INTO `invMarketGroups` VALUES (475,NULL,'Manufacture & Research','Materials and blueprints',0),(533,475,'Materials','Raw and refined materials',0),(1857,533,'Minerals','Refined minerals',1),(54,533,'Ore','Asteroid ore',0),(518,54,'Veldspar','Veldspar ore',1),(519,54,'Scordite','Scordite ore',1),(1908,475,'Components','Construction components',1),(1332,533,'Planetary Materials','Planetary interaction',0),(1333,1332,'Raw Planetary Materials','P0',1),(1334,1332,'Processed Planetary Materials','P1',1),(1335,1332,'Refined Planetary Materials','P2',1),(4,NULL,'Ships','Spaceships',0),(1361,4,'Frigates','Frigates',0),(64,1361,'Standard Frigates','Tech I frigates',1),(2,NULL,'Blueprints & Reactions','Blueprints',0),(261,2,'Frigate Blueprints','Frigate blueprints',1),(800,2,'Component Blueprints','Component blueprints',1);
UNLOCK TABLES;
