-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `planetSchematicsTypeMap`;
CREATE TABLE `planetSchematicsTypeMap` (
  `schematicID` int(11) NOT NULL,
  `typeID` int(11) NOT NULL,
  `quantity` int(11) NOT NULL,
  `isInput` tinyint(1) DEFAULT NULL,
  KEY `ix_planetSchematicsTypeMap_schematicID` (`schematicID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `planetSchematicsTypeMap` WRITE;
INSERT INTO `planetSchematicsTypeMap` VALUES (121,2268,3000,1),(121,3645,20,0),(126,2073,3000,1),(126,2393,20,0),(66,2393,40,1),(66,3645,40,1),(66,3693,5,0);
UNLOCK TABLES;
