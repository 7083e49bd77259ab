-- Stand-in for the ERP's system database (SQL Server stand-in, see Program.cs): the tables the
-- program reads, in T-SQL as the stand-in runs it. The system COMPANY table is not here: the
-- program creates it (UtilityFunctions.CheckSystemCompanyTable).
CREATE TABLE [dbo].[SYSTEM](
    [UID] [int] IDENTITY(1,1) NOT NULL,
    [TYPE] [varchar](1) NOT NULL,
    [KEYFIELD] [varchar](20) NOT NULL,
    [SUBKEY] [varchar](20) NOT NULL DEFAULT (''),
    [BUFFER] [varchar](2048) NULL,
 CONSTRAINT [PK_SYSTEM] PRIMARY KEY CLUSTERED ([TYPE] ASC, [KEYFIELD] ASC, [SUBKEY] ASC))
GO
-- The ERP holds a name for each of its companies: company A, "Demo Co", encrypted as the program's
-- Crypto keeps it.
INSERT INTO [dbo].[SYSTEM]([TYPE], [KEYFIELD], [SUBKEY], [BUFFER]) VALUES ('C', 'COMPANYNAME', 'A', '24+<m[Z')
