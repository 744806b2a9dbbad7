-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `planetSchematics`;
CREATE TABLE `planetSchematics` (
  `schematicID` int(11) NOT NULL,
  `schematicName` varchar(100) DEFAULT NULL,
  `cycleTime` int(11) NOT NULL,
  KEY `ix_planetSchematics_schematicID` (`schematicID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `planetSchematics` WRITE;
INSERT INTO `planetSchematics` VALUES (121,'Water',1800),(126,'Bacteria',1800),(66,'Fertilizer',3600);
UNLOCK TABLES;
