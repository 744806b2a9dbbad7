-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `invCategories`;
CREATE TABLE `invCategories` (
  `categoryID` int(11) NOT NULL,
  `categoryName` varchar(100) DEFAULT NULL,
  `published` tinyint(1) DEFAULT NULL,
  KEY `ix_invCategories_categoryID` (`categoryID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `invCategories` WRITE;
INSERT INTO `invCategories` VALUES (4,'Material',1),(6,'Ship',1),(9,'Blueprint',1),(17,'Commodity',1),(25,'Asteroid',1),(42,'Planetary Resources',1),(43,'Planetary Commodities',1);
UNLOCK TABLES;
