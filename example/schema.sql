-- The example database: a person table, a link table with a two-column key and a reverse index,
-- a view, a table type and two procedures. Each GO ends one batch.
DROP PROCEDURE IF EXISTS [dbo].[P_PersonScore]
GO
DROP PROCEDURE IF EXISTS [dbo].[P_PersonTotal]
GO
DROP TYPE IF EXISTS [dbo].[TT_Person]
GO
DROP VIEW IF EXISTS [dbo].[V_Person]
GO
DROP TABLE IF EXISTS [dbo].[T_PersonGroup]
GO
DROP TABLE IF EXISTS [dbo].[T_Person]
GO
CREATE TABLE [dbo].[T_Person]
(
    [Id] int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    [Visits] bigint NOT NULL,
    [Active] bit NOT NULL,
    [Code] uniqueidentifier NOT NULL,
    [Born] datetime NOT NULL,
    [Balance] decimal(18,2) NOT NULL,
    [Rating] float NOT NULL,
    [Photo] varbinary(max) NULL,
    CONSTRAINT [PK_T_Person] PRIMARY KEY CLUSTERED ([Id])
)
GO
CREATE TABLE [dbo].[T_PersonGroup]
(
    [PersonId] int NOT NULL,
    [GroupId] int NOT NULL,
    CONSTRAINT [PK_T_PersonGroup] PRIMARY KEY CLUSTERED ([PersonId], [GroupId])
)
GO
CREATE UNIQUE NONCLUSTERED INDEX [IX_T_PersonGroup_GroupId] ON [dbo].[T_PersonGroup] ([GroupId], [PersonId])
GO
CREATE VIEW [dbo].[V_Person] AS
    SELECT [Id], [Name], [Born], [Balance] FROM [dbo].[T_Person] WHERE [Active] = 1
GO
CREATE TYPE [dbo].[TT_Person] AS TABLE
(
    [Id] int,
    [Name] nvarchar(50),
    [Visits] bigint,
    [Active] bit,
    [Code] uniqueidentifier,
    [Born] datetime,
    [Balance] decimal(18,2),
    [Rating] float,
    [Photo] varbinary(max)
)
GO
CREATE PROCEDURE [dbo].[P_PersonScore]
    @Name nvarchar(50),
    @Factor int
AS
BEGIN
    SELECT COUNT(*) * @Factor FROM [dbo].[T_Person] WHERE [Name] LIKE @Name
END
GO
CREATE PROCEDURE [dbo].[P_PersonTotal]
    @Persons [dbo].[TT_Person] READONLY
AS
BEGIN
    SELECT CONCAT(COUNT(*), ' persons, balance ', SUM([Balance])) FROM @Persons
END
GO
