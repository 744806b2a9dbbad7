-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `invTypeMaterials`;
CREATE TABLE `invTypeMaterials` (
  `typeID` int(11) NOT NULL,
  `materialTypeID` int(11) NOT NULL,
  `quantity` int(11) NOT NULL,
  KEY `ix_invTypeMaterials_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `invTypeMaterials` WRITE;
INSERT INTO `invTypeMaterials` VALUES (1230,34,400),(1228,34,150),(1228,35,90);
UNLOCK TABLES;
