-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `industryActivity`;
CREATE TABLE `industryActivity` (
  `typeID` int(11) NOT NULL,
  `activityID` int(11) NOT NULL,
  `time` int(11) NOT NULL,
  KEY `ix_industryActivity_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `industryActivity` WRITE;
INSERT INTO `industryActivity` VALUES (691,1,6000),(691,5,4800),(691,8,63900),(11477,1,600);
UNLOCK TABLES;
