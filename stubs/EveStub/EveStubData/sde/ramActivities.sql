-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `ramActivities`;
CREATE TABLE `ramActivities` (
  `activityID` int(11) NOT NULL,
  `activityName` varchar(100) DEFAULT NULL,
  `published` tinyint(1) DEFAULT NULL,
  KEY `ix_ramActivities_activityID` (`activityID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `ramActivities` WRITE;
INSERT INTO `ramActivities` VALUES (0,'None',0),(1,'Manufacturing',1),(3,'Researching Time Efficiency',1),(4,'Researching Material Efficiency',1),(5,'Copying',1),(8,'Invention',1),(11,'Reactions',1);
UNLOCK TABLES;
