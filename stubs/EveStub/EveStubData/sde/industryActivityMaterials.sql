-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `industryActivityMaterials`;
CREATE TABLE `industryActivityMaterials` (
  `typeID` int(11) NOT NULL,
  `activityID` int(11) NOT NULL,
  `materialTypeID` int(11) NOT NULL,
  `quantity` int(11) NOT NULL,
  KEY `ix_industryActivityMaterials_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `industryActivityMaterials` WRITE;
INSERT INTO `industryActivityMaterials` VALUES (691,1,34,1000),(691,1,35,400),(691,1,11476,2),(11477,1,34,50),(11477,1,36,20);
UNLOCK TABLES;
