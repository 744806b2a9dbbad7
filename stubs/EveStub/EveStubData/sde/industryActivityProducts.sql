-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `industryActivityProducts`;
CREATE TABLE `industryActivityProducts` (
  `typeID` int(11) NOT NULL,
  `activityID` int(11) NOT NULL,
  `productTypeID` int(11) NOT NULL,
  `quantity` int(11) NOT NULL,
  KEY `ix_industryActivityProducts_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `industryActivityProducts` WRITE;
INSERT INTO `industryActivityProducts` VALUES (691,1,587,1),(11477,1,11476,100);
UNLOCK TABLES;
