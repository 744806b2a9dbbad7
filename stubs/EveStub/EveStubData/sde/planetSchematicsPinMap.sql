-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `planetSchematicsPinMap`;
CREATE TABLE `planetSchematicsPinMap` (
  `schematicID` int(11) NOT NULL,
  `pinTypeID` int(11) NOT NULL,
  KEY `ix_planetSchematicsPinMap_schematicID` (`schematicID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `planetSchematicsPinMap` WRITE;
INSERT INTO `planetSchematicsPinMap` VALUES (121,2470),(126,2470),(66,2474);
UNLOCK TABLES;
