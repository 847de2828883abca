-- Databases and tables that UWB Plate reads and writes. The database names must match
-- LaserMarkingDB and UWBDB in Config\db.xml.

CREATE DATABASE DB_Assy_Laser_Marking;
GO
USE DB_Assy_Laser_Marking;
GO
-- Read by BarcodeScan.GetModelData.
CREATE TABLE Laser_marking (
    Laser_Label  NVARCHAR(100),
    Product_Type NVARCHAR(50),
    Model        NVARCHAR(50),
    Model_No     NVARCHAR(50),
    Serial_No    NVARCHAR(100),
    Laser_Result NVARCHAR(10)
);
GO

CREATE DATABASE [DB_Renritec_DK2.0_UWB];
GO
USE [DB_Renritec_DK2.0_UWB];
GO
-- Read by BarcodeScan.GetLotNo; the lot is the date of RF_Production_Date.
CREATE TABLE RF (
    RF_Serial_No       NVARCHAR(100),
    RF_FLAG            NVARCHAR(10),
    RF_Production_Date DATETIME,
    RF_Result          NVARCHAR(10)
);
GO
-- One row per pressed part, written by MainWindow.InsertDb and UpdateDb.
CREATE TABLE Plate_Assy (
    Maker           NVARCHAR(50),
    Worker          NVARCHAR(50),
    Production_Date NVARCHAR(20),
    Line_No         NVARCHAR(20),
    Lot_No          NVARCHAR(20),
    Product_Type    NVARCHAR(50),
    Model_No        NVARCHAR(50),
    Process_Label   NVARCHAR(100),
    Barcode         NVARCHAR(100),
    Result          NVARCHAR(10),
    Error_Code      NVARCHAR(10),
    Model           NVARCHAR(50),
    JIG_NO          NVARCHAR(50)
);
GO
