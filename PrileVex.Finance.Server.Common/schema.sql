-- Tables of the finance server (PostgreSQL). Load into an empty database:
--   psql -h localhost -U prilevex -d prilevex_finance -f schema.sql

-- Lets the SQL Server style filters (isNull(FStopFlag,0)=0) run unchanged.
CREATE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement AS 'SELECT coalesce($1, $2)' LANGUAGE sql;

-- Users; FPassword is md5() of the password. FBeginDate/FEndDate bound when the user may work.
CREATE TABLE T_User (
    FUserID serial PRIMARY KEY,
    FUserName varchar(50) NOT NULL UNIQUE,
    FPassword varchar(32) NOT NULL,
    FUrl varchar(255),
    FBeginDate timestamp,
    FEndDate timestamp
);

CREATE TABLE T_UserValue (
    FUserID int NOT NULL,
    FField varchar(50) NOT NULL,
    FValue text,
    PRIMARY KEY (FUserID, FField)
);

CREATE TABLE T_SysParam (
    FParamName varchar(50) PRIMARY KEY,
    FValue text,
    FDescription varchar(255)
);

-- Registered companies; FDWDM is the company code used by ERP callers.
CREATE TABLE T_RegCompany (
    FDepartID serial PRIMARY KEY,
    FDWDM varchar(50),
    FName varchar(100) NOT NULL,
    FAccreditCode varchar(100),
    FStopFlag int,
    FLevel int
);

CREATE TABLE T_FuncPermission (
    FRegCompanyID varchar(50) NOT NULL,
    FUserID int NOT NULL,
    FPerID int NOT NULL,
    FBeginDate timestamp,
    FEndDate timestamp
);

-- Menus; a menu with a FPerID needs that function permission.
CREATE TABLE T_Menu (
    FMenuID int PRIMARY KEY,
    FParentID int,
    FAppName varchar(50) NOT NULL,
    FModuleTaskID int,
    FName varchar(100) NOT NULL,
    FPerID int
);

CREATE TABLE T_RptPermission (
    FRegCompanyID varchar(50) NOT NULL,
    FUserID int NOT NULL,
    FRepID int NOT NULL,
    FDepartID int NOT NULL,
    FYear int NOT NULL,
    FPermission int NOT NULL
);

CREATE TABLE T_RptSetPermission (
    FRegCompanyID varchar(50) NOT NULL,
    FUserID int NOT NULL,
    FRepID int NOT NULL
);

CREATE TABLE T_RptLock (
    FRegCompanyID varchar(50) NOT NULL,
    FRepID int NOT NULL,
    FDepartID int NOT NULL,
    FLockDate date NOT NULL,
    FModule int NOT NULL
);

CREATE TABLE T_StatementSysParam (
    FRegDeptID varchar(50) NOT NULL,
    FParamName varchar(50) NOT NULL,
    FValue text,
    PRIMARY KEY (FRegDeptID, FParamName)
);

CREATE TABLE T_StatementType (
    FTypeID serial PRIMARY KEY,
    FName varchar(100) NOT NULL
);

-- Pay permissions; FType is ACCT (account), ITEM (pay item), DEPT (department) or QUERY (period).
CREATE TABLE T_PayPermission (
    FAcctID varchar(50) NOT NULL,
    FUserID int NOT NULL,
    FType varchar(10) NOT NULL,
    FObjectID varchar(50),
    FBeginDate timestamp,
    FEndDate timestamp
);

CREATE TABLE T_SystemLog (
    FLogID serial PRIMARY KEY,
    FUserID int,
    FSubSysID int,
    FDate timestamp,
    FFinished int,
    FOperFunc varchar(100),
    FOperInfo text,
    FWorkStationIP varchar(50),
    FWorkStationName varchar(100)
);
