-- Stand-in for the ERP's company database (SQL Server stand-in, see Program.cs): the tables,
-- views and procedures the program reads and calls, in T-SQL as the stand-in runs it. Each
-- procedure records what it is given, so a run can see what the program sent. Batches are
-- separated by GO. The program creates webCallLogs and IS_SaveCallLog itself.

-- Company settings: one row per key (web service 8000-8009, locks 8010-8013, GUID, WSN*).
CREATE TABLE [dbo].[COMPANY](
    [UID] [int] IDENTITY(1,1) NOT NULL,
    [KEYFIELD] [varchar](20) NOT NULL,
    [SBUFFER] [varchar](2048) NULL DEFAULT (''),
    [DBUFFER] [int] NULL DEFAULT (0),
 CONSTRAINT [PK_COMPANY] PRIMARY KEY CLUSTERED ([KEYFIELD] ASC))
