-- Schema of ProjectMngDbContext for the SQL Server stand-in (MariaDB, sql_mode MSSQL).
-- Applied by stubs/start-db.sh; every statement can run again.

CREATE TABLE IF NOT EXISTS PmProjects (
  Id CHAR(36) NOT NULL PRIMARY KEY,
  ApplicationId CHAR(36) NOT NULL,
  Code VARCHAR(255) NULL,
  Name VARCHAR(1000) NULL,
  Description LONGTEXT NULL,
  Type VARCHAR(255) NULL,
  ParentId CHAR(36) NULL,
  Owner LONGTEXT NULL,
  Management LONGTEXT NULL,
  Supervisor LONGTEXT NULL,
  Coordinator LONGTEXT NULL,
  Assignee LONGTEXT NULL,
  Viewer LONGTEXT NULL,
  EstimateFromDate DATETIME(6) NULL,
  FromDate DATETIME(6) NULL,
  ToDate DATETIME(6) NULL,
  FinishDate DATETIME(6) NULL,
  EstimateTime DOUBLE NULL,
  ActualTime DOUBLE NULL,
  `Order` INT NULL,
  Weight DOUBLE NULL,
  `Rank` DOUBLE NULL,
  Labels LONGTEXT NULL,
  Status INT NOT NULL DEFAULT 0,
  Priority INT NOT NULL DEFAULT 0,
  WorkflowStatus INT NOT NULL DEFAULT 0,
  ACL LONGTEXT NULL,
  MetadataContent LONGTEXT NULL,
  MetaContentType VARCHAR(255) NULL,
  ObjectId CHAR(36) NULL,
  ObjectType VARCHAR(255) NULL,
  Ref VARCHAR(255) NULL,
  c_left INT NULL,
  c_right INT NULL,
  c_level INT NULL,
  CreatedByUserId CHAR(36) NULL,
  CreatedOnDate DATETIME(6) NOT NULL,
  LastModifiedByUserId CHAR(36) NULL,
  LastModifiedOnDate DATETIME(6) NOT NULL,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ProjectTemplateId CHAR(36) NULL,
  DefaultView VARCHAR(255) NULL,
  Metadata LONGTEXT NULL,
  INDEX IX_PmProjects_Code (ApplicationId, Code)
);

CREATE TABLE IF NOT EXISTS PmTasks (
  Id CHAR(36) NOT NULL PRIMARY KEY,
  ApplicationId CHAR(36) NOT NULL,
  Code VARCHAR(255) NULL,
  Name VARCHAR(1000) NULL,
  Description LONGTEXT NULL,
  Type VARCHAR(255) NULL,
  ParentId CHAR(36) NULL,
  Owner LONGTEXT NULL,
  Management LONGTEXT NULL,
  Supervisor LONGTEXT NULL,
  Coordinator LONGTEXT NULL,
  Assignee LONGTEXT NULL,
  Viewer LONGTEXT NULL,
  EstimateFromDate DATETIME(6) NULL,
  FromDate DATETIME(6) NULL,
  ToDate DATETIME(6) NULL,
  FinishDate DATETIME(6) NULL,
  EstimateTime DOUBLE NULL,
  ActualTime DOUBLE NULL,
  `Order` INT NULL,
  Weight DOUBLE NULL,
  `Rank` DOUBLE NULL,
  Labels LONGTEXT NULL,
  Status INT NOT NULL DEFAULT 0,
  Priority INT NOT NULL DEFAULT 0,
  WorkflowStatus INT NOT NULL DEFAULT 0,
  ACL LONGTEXT NULL,
  MetadataContent LONGTEXT NULL,
  MetaContentType VARCHAR(255) NULL,
  ObjectId CHAR(36) NULL,
  ObjectType VARCHAR(255) NULL,
  Ref VARCHAR(255) NULL,
  c_left INT NULL,
  c_right INT NULL,
  c_level INT NULL,
  CreatedByUserId CHAR(36) NULL,
  CreatedOnDate DATETIME(6) NOT NULL,
  LastModifiedByUserId CHAR(36) NULL,
  LastModifiedOnDate DATETIME(6) NOT NULL,
  ProjectId CHAR(36) NULL,
  ParentType VARCHAR(255) NULL,
  ObjectAction VARCHAR(255) NULL,
  RootCause LONGTEXT NULL,
  Solution LONGTEXT NULL,
  Attachment LONGTEXT NULL,
  INDEX IX_PmTasks_Code (ApplicationId, Code),
  INDEX IX_PmTasks_ProjectId (ProjectId)
);

CREATE TABLE IF NOT EXISTS ProjectTemplates (
  Id CHAR(36) NOT NULL PRIMARY KEY,
  ApplicationId CHAR(36) NOT NULL,
  Code VARCHAR(255) NULL,
  Name VARCHAR(1000) NULL,
  Description LONGTEXT NULL,
  Type VARCHAR(255) NULL,
  ParentId CHAR(36) NULL,
  Owner LONGTEXT NULL,
  Management LONGTEXT NULL,
  Supervisor LONGTEXT NULL,
  Coordinator LONGTEXT NULL,
  Assignee LONGTEXT NULL,
  Viewer LONGTEXT NULL,
  EstimateFromDate DATETIME(6) NULL,
  FromDate DATETIME(6) NULL,
  ToDate DATETIME(6) NULL,
  FinishDate DATETIME(6) NULL,
  EstimateTime DOUBLE NULL,
  ActualTime DOUBLE NULL,
  `Order` INT NULL,
  Weight DOUBLE NULL,
  `Rank` DOUBLE NULL,
  Labels LONGTEXT NULL,
  Status INT NOT NULL DEFAULT 0,
  Priority INT NOT NULL DEFAULT 0,
  WorkflowStatus INT NOT NULL DEFAULT 0,
  ACL LONGTEXT NULL,
  MetadataContent LONGTEXT NULL,
  MetaContentType VARCHAR(255) NULL,
  ObjectId CHAR(36) NULL,
  ObjectType VARCHAR(255) NULL,
  Ref VARCHAR(255) NULL,
  c_left INT NULL,
  c_right INT NULL,
  c_level INT NULL,
  CreatedByUserId CHAR(36) NULL,
  CreatedOnDate DATETIME(6) NOT NULL,
  LastModifiedByUserId CHAR(36) NULL,
  LastModifiedOnDate DATETIME(6) NOT NULL,
  TemplateContent LONGTEXT NULL,
  INDEX IX_ProjectTemplates_Code (ApplicationId, Code)
);

CREATE TABLE IF NOT EXISTS PmTaskRelations (
  Id CHAR(36) NOT NULL PRIMARY KEY,
  ApplicationId CHAR(36) NOT NULL,
  Object1Key CHAR(36) NOT NULL,
  Object1Name VARCHAR(1000) NULL,
  Object2Key VARCHAR(255) NULL,
  Object2Name VARCHAR(1000) NULL,
  RelationType VARCHAR(255) NULL,
  RelationTypeValue INT NOT NULL DEFAULT 0,
  MetadataContent LONGTEXT NULL,
  MetaContentType VARCHAR(255) NULL,
  CreatedByUserId CHAR(36) NULL,
  CreatedOnDate DATETIME(6) NOT NULL,
  LastModifiedByUserId CHAR(36) NULL,
  LastModifiedOnDate DATETIME(6) NOT NULL,
  INDEX IX_PmTaskRelations_Object1Key (Object1Key),
  INDEX IX_PmTaskRelations_Object2Key (Object2Key)
);

CREATE TABLE IF NOT EXISTS PmTaskExtendProperties (
  TaskId CHAR(36) NOT NULL PRIMARY KEY,
  ApplicationId CHAR(36) NOT NULL,
  ExtendProperties LONGTEXT NULL,
  CreatedByUserId CHAR(36) NULL,
  CreatedOnDate DATETIME(6) NOT NULL,
  LastModifiedByUserId CHAR(36) NULL,
  LastModifiedOnDate DATETIME(6) NOT NULL
);

DELIMITER //

-- Numbers the trees of one table's rows (those whose scopeColumn = scopeValue and that meet extraCondition)
-- as nested sets: c_left and c_right enclose a row's descendants, c_level is its depth, siblings in Order.
-- The rows are locked for update first, so that the numbering never upgrades a shared lock that a delete waits on.
DROP PROCEDURE IF EXISTS NestedSetNumber //
CREATE PROCEDURE NestedSetNumber(IN tableName VARCHAR(64), IN scopeColumn VARCHAR(64), IN scopeValue CHAR(36), IN extraCondition VARCHAR(255))
BEGIN
  DECLARE statementText TEXT;
  START TRANSACTION;
  SET statementText = CONCAT('SELECT COUNT(*) INTO @nestedSetRows FROM ', tableName,
    ' WHERE ', scopeColumn, ' = ? AND ', extraCondition, ' FOR UPDATE');
  PREPARE nestedSetStatement FROM statementText;
  EXECUTE nestedSetStatement USING scopeValue;
  DEALLOCATE PREPARE nestedSetStatement;
  SET statementText = CONCAT(
    'UPDATE ', tableName, ' t JOIN (',
    ' WITH RECURSIVE nodes AS (SELECT Id, ParentId, `Order` FROM ', tableName,
    '   WHERE ', scopeColumn, ' = ? AND ', extraCondition, '),',
    ' tree AS (',
    '   SELECT n.Id, 0 AS lvl, CAST(CONCAT(LPAD(COALESCE(n.`Order`, 0), 10, ''0''), n.Id) AS CHAR(4000)) AS path',
    '   FROM nodes n WHERE n.ParentId IS NULL OR n.ParentId NOT IN (SELECT Id FROM nodes)',
    '   UNION ALL',
    '   SELECT c.Id, p.lvl + 1, CONCAT(p.path, LPAD(COALESCE(c.`Order`, 0), 10, ''0''), c.Id)',
    '   FROM nodes c JOIN tree p ON c.ParentId = p.Id),',
    ' numbered AS (SELECT Id, lvl, path, ROW_NUMBER() OVER (ORDER BY path) AS rn FROM tree)',
    ' SELECT n.Id, n.lvl, 2 * n.rn - 1 - n.lvl AS lft,',
    '   (SELECT COUNT(*) FROM numbered d WHERE d.path LIKE CONCAT(n.path, ''%'')) AS size',
    ' FROM numbered n) x ON x.Id = t.Id',
    ' SET t.c_left = x.lft, t.c_right = x.lft + 2 * x.size - 1, t.c_level = x.lvl');
  PREPARE nestedSetStatement FROM statementText;
  EXECUTE nestedSetStatement USING scopeValue;
  DEALLOCATE PREPARE nestedSetStatement;
  COMMIT;
END //

DROP PROCEDURE IF EXISTS ProjectReorder //
CREATE PROCEDURE ProjectReorder(IN applicationId CHAR(36))
BEGIN
  CALL NestedSetNumber('PmProjects', 'ApplicationId', applicationId, 'IsDeleted = 0');
END //

DROP PROCEDURE IF EXISTS TaskReorder //
CREATE PROCEDURE TaskReorder(IN projectId CHAR(36))
BEGIN
  CALL NestedSetNumber('PmTasks', 'ProjectId', projectId, '1 = 1');
END //

DROP PROCEDURE IF EXISTS TemplateReorder //
CREATE PROCEDURE TemplateReorder(IN ApplicationId CHAR(36))
BEGIN
  CALL NestedSetNumber('ProjectTemplates', 'ApplicationId', ApplicationId, '1 = 1');
END //

DELIMITER ;
