-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `invMetaTypes`;
CREATE TABLE `invMetaTypes` (
  `typeID` int(11) NOT NULL,
  `parentTypeID` int(11) DEFAULT NULL,
  `metaGroupID` int(11) DEFAULT NULL,
  KEY `ix_invMetaTypes_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `invMetaTypes` WRITE;
INSERT INTO `invMetaTypes` VALUES (587,NULL,1),(691,NULL,1);
UNLOCK TABLES;
