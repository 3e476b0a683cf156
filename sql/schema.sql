-- PostgreSQL tables behind the plant's SQL (SqlHelper / SqlSugar). Schema dbo; the connection
-- strings set Search Path=dbo,public so both dbo.x and x resolve. Unquoted names fold to lower case.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE IF NOT EXISTS dbo.tn_am_task_mst (
    CN_S_BATCH_NO varchar(100), CN_S_ORDER_NO int, CN_S_TASK_NO varchar(100), CN_S_SOURCE_SYS varchar(100),
    CN_S_SOURCE_NO varchar(100), CN_S_PROCESS_CODE varchar(100), CN_S_TASK_TYPE varchar(100),
    CN_S_START_AREA varchar(100), CN_S_START_AREA_NAME varchar(100), CN_S_START_BIT varchar(100), CN_N_START_AGVBIT int,
    CN_S_END_AREA varchar(100), CN_S_END_AREA_NAME varchar(100), CN_S_END_BIT varchar(100), CN_N_END_AGVBIT int,
    CN_S_STATUS varchar(100), CN_S_BEF_STATUS varchar(100), CN_S_BEFORE_NO varchar(100), CN_S_AFTER_NO varchar(100),
    CN_T_START_WORKING varchar(100), CN_T_END_WORKING varchar(100), CN_N_PRIORITY int, CN_N_CUR_STEP int,
    CN_S_CREATOR varchar(100), CN_S_CREATOR_NAME varchar(100), CN_T_CREATE varchar(100), CN_S_MENDER varchar(100),
    CN_S_MODIFY_NAME varchar(100), CN_T_MODIFY varchar(100), CN_S_TASK_MODEL varchar(100),
    CN_S_EXT1 varchar(500), CN_S_EXT2 varchar(500), CN_S_EXT3 varchar(500), CN_N_AGV_NO varchar(100), CN_S_TRANSPORT_INFO text
);

CREATE TABLE IF NOT EXISTS dbo.T_JY_BARCODESync (
    FBarCode varchar(200), FBarCodeRule varchar(50), FMaterialNumber varchar(100), FCreateOrgNumber varchar(50),
    FLot varchar(100), FUnit varchar(50), FQty numeric, FStockNumber varchar(50), FDept varchar(50),
    FBillDate varchar(50), F_JY_CZZ varchar(100), FOpStatus varchar(10)
);

CREATE TABLE IF NOT EXISTS dbo.T_JY_MATERIALSync (
    FID int, FName varchar(200), FNumber varchar(100), FSpecification varchar(200), FUseOrgNumber varchar(50),
    FWorkShopNumber varchar(50), FExpPeriod int, FExpUnit varchar(50), FStoreUnit varchar(50),
    FMaterialGroupName varchar(200), FMaterialGroupNumber varchar(100)
);

CREATE TABLE IF NOT EXISTS dbo.T_JY_EMPINFOSync (
    FID int, FNumber varchar(100), FName varchar(200), FStaffNumber varchar(100)
);
