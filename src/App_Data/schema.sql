-- The registry's tables, with the columns the pages' SQL names, and the reference rows the
-- dropdowns need. Plain statements that SQL Server and SQLite both take.
create table Hospital (Hospital_ID varchar(10), Hospital_Name nvarchar(50));
create table Doctor (Hospital_ID varchar(10), Doctor_ID varchar(10), Doctor_Name nvarchar(50));
create table BSC_WORD (WD_TYPE varchar(10), WD_CODE varchar(10), WD_NAME nvarchar(50));

create table SYS_COMPARISON (
  CP_COMPARISONID int, CP_SURGERYGROUP varchar(20), CP_TABLENAME varchar(50), CP_COLUMNNAME varchar(50),
  CP_COLUMNISREF bit, CP_COLUMNREF varchar(50), CP_COLUMNREFCODE varchar(10), CP_TOOLTIP nvarchar(200),
  CP_TYPE varchar(10), CP_OTHER varchar(50), CP_OTHERLENGTH int, CP_OTHERTEXT nvarchar(50),
  CP_TEXTLENGTH int, CP_ISNULL varchar(5), CP_ORDER int, CP_DISPLAY varchar(1),
  CP_UPDDATE datetime, CP_UPDUSER varchar(20));
create table BSC_SURGERY (
  SGY_SURGERYID int, SGY_HOSPITALID varchar(10), SGY_SURGERYNAME nvarchar(100),
  SGY_UPDDATE datetime, SGY_UPDUSER varchar(20));
create table BSC_SGYCP (SC_SURGERYID int, SC_COMPARISONID int);

create table Patient (
  HOSPITAL_ID varchar(10), PATIENT_ID varchar(20), PATIENT_NAME nvarchar(50), Medical_Record_Number varchar(20),
  TEL varchar(20), TEL1 varchar(20), TEL2 varchar(20), ADDR nvarchar(200), GENDER varchar(10), BIRTH_DATE datetime,
  RACE_ID varchar(10), RACE_OTHER nvarchar(50), ENTRY_ID varchar(20), ENTRY_DATE datetime,
  VERIFY_ID varchar(20), VERIFY_DATE datetime);
create table Seek_Medical_Advice_Record (
  Hospital_ID varchar(10), Trans_ID varchar(20), Patient_ID varchar(20), Doctor_ID varchar(10),
  Date_of_Admission datetime, Date_of_Discharge datetime, SM_OPERATIVENO int, SM_SURGERYID int,
  SM_UPDDATE datetime, SM_UPDUSER varchar(20));

create table SGY_Hospitalization (Hospital_ID varchar(10), TRANS_ID varchar(20));
create table SGY_ICU_VISTS (Hospital_ID varchar(10), TRANS_ID varchar(20));
create table SGY_Preoperative_Cardiac_Status (Hospital_ID varchar(10), TRANS_ID varchar(20));
create table SGY_Preoperative_Examine (Hospital_ID varchar(10), TRANS_ID varchar(20));
create table SGY_Preoperative_Medications (Hospital_ID varchar(10), TRANS_ID varchar(20));
create table SGY_Previous_CV_Interventions (Hospital_ID varchar(10), TRANS_ID varchar(20));
create table SGY_Risk_Factors (Hospital_ID varchar(10), TRANS_ID varchar(20));

insert into Hospital values ('H1', 'Hospital 1'), ('H2', 'Hospital 2');
insert into Doctor values ('H1', 'D01', 'Doctor 1'), ('H2', 'D02', 'Doctor 2');
insert into BSC_WORD values ('PG', 'M', 'Male'), ('PG', 'F', 'Female'),
  ('PR', '1', 'Asian'), ('PR', '2', 'White'), ('PR', '3', 'Black');
