create table dbo.MEEP_Payment (
  MEEP_PmtRcdId int not null, MEEP_PmtFileRcdId int not null, DOCTYPE smallint not null,
  VCHRNMBR char(21) not null, MEEP_PaymentMethod smallint not null, DOCNUMBR char(21) not null,
  MEEP_TransactionId int not null, MEEP_PaymentDate datetime not null, MEEP_PaymentAmount numeric(19,5) not null,
  VENDORID char(15) not null, ADRSCODE char(15) not null, MEEP_VcardModel smallint not null,
  MEEP_VcardStatus smallint not null, MEEP_VcardAmountUsed numeric(19,5) not null,
  MEEP_VcardAmountPaid numeric(19,5) not null, MEEP_VcardWriteOff numeric(19,5) not null,
  MEEP_VcardExpDate datetime not null, MEEP_VcardRemoteStatus smallint not null, MEEP_Message char(255) not null)

create table dbo.MEEP_RemoteBankAcc_MSTR (
  MEEP_Bank_Account_Id int not null, MEEP_Bank_Account_Name char(65) not null, MEEP_Bank_Name char(65) not null,
  MEEP_VcardAccountType smallint not null, MEEP_VcardCreditLimit numeric(19,5) not null)

create table dbo.MEEP_ConfigCheckbook_SETP (
  CHEKBKID char(15) not null, MEEP_Bank_Account_Id int not null,
  MEEP_VcardAccountType smallint not null, MEEP_VcardCreditLimit numeric(19,5) not null)

create table dbo.ME_RecordNumbering (ME_NumberingKey char(15) not null, ME_RecordId int not null)

create table dbo.MEEP_VcardOperation (
  MEEP_VcardOpRcdId int not null, MEEP_PmtRcdId int not null, MEEP_OperationTrxId int not null,
  MEEP_OperationDate datetime not null, MEEP_OperationTime datetime not null,
  MEEP_OperationAmount numeric(19,5) not null, MEEP_VcardOpFileName char(255) not null)

create table dbo.MEEP_Config_SETP (MEEP_AcomUrl char(255) not null, MEEP_InPathVcardOperations char(255) not null)
