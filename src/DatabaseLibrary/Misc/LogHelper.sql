-- Log table of LogHelper.AddDatabaseLog, in the database that LogHelper.ConnectionString names.
CREATE TABLE IF NOT EXISTS Log
(
	Id INT AUTO_INCREMENT PRIMARY KEY,
	Zeitpunkt DATETIME NOT NULL,
	Typ VARCHAR(32) NOT NULL,
	Titel VARCHAR(255) NULL,
	Text TEXT NULL
);
