-- Tables for the MSSQLServer sink, as MSSqlHelper's column options define them.
-- The sink does not create them (AutoCreateSqlTable is off): run this script once on the database.

CREATE TABLE [dbo].[log_AppLogs] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL,
    [Message] NVARCHAR(MAX) NULL,
    [Level] NVARCHAR(MAX) NULL,
    [TimeStamp] DATETIME NULL,
    [Host] NVARCHAR(255) NULL,
    [CompanyID] INT NULL,
    [UserID] INT NULL,
    [AppName] NVARCHAR(255) NULL,
    [Version] NVARCHAR(25) NULL,
    [Operation] NVARCHAR(255) NULL,
    [EventData] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_log_AppLogs] PRIMARY KEY CLUSTERED ([ID])
);

CREATE TABLE [dbo].[log_RequestLogs] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL,
    [RequestTime] DATETIME2 NOT NULL,
    [Request] NVARCHAR(MAX) NULL,
    [Response] NVARCHAR(MAX) NULL,
    [Host] NVARCHAR(255) NULL,
    [AppName] NVARCHAR(255) NULL,
    [Version] NVARCHAR(25) NULL,
    [Method] NVARCHAR(255) NULL,
    [HttpMethod] NVARCHAR(25) NULL,
    [StatusCode] NVARCHAR(25) NULL,
    [ElapsedTime] INT NULL,
    [MethodID] INT NULL,
    [ApplicationID] INT NULL,
    [UserID] INT NULL,
    [ResultCode] INT NULL,
    CONSTRAINT [PK_log_RequestLogs] PRIMARY KEY CLUSTERED ([ID])
);
