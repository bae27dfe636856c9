CREATE SCHEMA [core]
GO

CREATE TABLE [core].[Menu] (
    [Menu_id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL
)
GO

CREATE TABLE [core].[MenuItem] (
    [MenuItem_id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Text] nvarchar(max) NOT NULL,
    [Link] nvarchar(max) NOT NULL,
    [Icon] nvarchar(max) NOT NULL,
    [Ordering] int NOT NULL,
    [Menu] bigint NOT NULL,
    [ParentItem] bigint NULL
)
GO

CREATE TABLE [core].[Image] (
    [Image_id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NOT NULL,
    [HumanName] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [Data] varbinary(max) NOT NULL,
    [Type] nvarchar(max) NOT NULL
)
GO

CREATE TABLE [core].[PageACL] (
    [PageACL_id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Url] nvarchar(max) NOT NULL,
    [UsrAllow] nvarchar(max) NULL,
    [UsrDeny] nvarchar(max) NULL
)
GO
