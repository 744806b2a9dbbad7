-- MySQL dump (stand-in SDE mirror data for EveStub)
DROP TABLE IF EXISTS `invTypes`;
CREATE TABLE `invTypes` (
  `typeID` int(11) NOT NULL,
  `groupID` int(11) NOT NULL,
  `typeName` varchar(100) DEFAULT NULL,
  `description` varchar(100) DEFAULT NULL,
  `mass` double DEFAULT NULL,
  `volume` double DEFAULT NULL,
  `packagedVolume` double DEFAULT NULL,
  `capacity` double DEFAULT NULL,
  `portionSize` int(11) NOT NULL,
  `basePrice` double DEFAULT NULL,
  `published` tinyint(1) DEFAULT NULL,
  `marketGroupID` int(11) DEFAULT NULL,
  KEY `ix_invTypes_typeID` (`typeID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
LOCK TABLES `invTypes` WRITE;
INSERT INTO `invTypes` VALUES (34,18,'Tritanium','The main building block in space structures.',0.0,0.01,0.01,0.0,1,2.0,1,1857),(35,18,'Pyerite','A soft crystal-like mineral.',0.0,0.01,0.01,0.0,1,8.0,1,1857),(36,18,'Mexallon','Very flexible metallic mineral.',0.0,0.01,0.01,0.0,1,32.0,1,1857),(1228,460,'Scordite','Scordite is amber colored.',1e+35,0.15,0.15,0.0,100,15.0,1,519),(1230,462,'Veldspar','The most common ore type.',1e+35,0.1,0.1,0.0,100,10.0,1,518),(587,25,'Rifter','A fast attack frigate.',1067000.0,27289.0,2500.0,140.0,1,400000.0,1,64),(691,105,'Rifter Blueprint',NULL,0.0,0.01,0.01,0.0,1,2800000.0,1,261),(11476,332,'R.A.M.- Starship Tech','Robotic assembly modules.',0.0,0.04,0.04,0.0,1,1000.0,1,1908),(11477,356,'R.A.M.- Starship Tech Blueprint',NULL,0.0,0.01,0.01,0.0,1,100000.0,1,800),(2268,1032,'Aqueous Liquids','Water-based liquids.',0.0,0.01,0.01,0.0,1,5.0,1,1333),(2073,1032,'Microorganisms','Single-celled life.',0.0,0.01,0.01,0.0,1,5.0,1,1333),(3645,1042,'Water','Purified water.',0.0,0.38,0.38,0.0,1,400.0,1,1334),(2393,1042,'Bacteria','Useful bacteria.',0.0,0.38,0.38,0.0,1,400.0,1,1334),(3693,1034,'Fertilizer','Agricultural fertilizer.',0.0,1.5,1.5,0.0,1,7000.0,1,1335),(99999,18,'Unreleased Mineral',NULL,0.0,0.01,0.01,0.0,1,0.0,0,NULL);
UNLOCK TABLES;
