-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `industryActivityProbabilities`;
CREATE TABLE `industryActivityProbabilities` (
  `typeID` int(11) NOT NULL,
  `activityID` int(11) NOT NULL,
  `productTypeID` int(11) NOT NULL,
  `probability` decimal(3,2) DEFAULT NULL,
  KEY `ix_industryActivityProbabilities_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `industryActivityProbabilities` WRITE;
INSERT INTO `industryActivityProbabilities` VALUES (691,8,11400,0.34);
UNLOCK TABLES;
