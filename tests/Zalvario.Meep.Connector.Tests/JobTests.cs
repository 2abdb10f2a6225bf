/*
 * Runs the connector's jobs end to end against the fixture's SQL Server and a per-company provider
 * server that serves files from the company folder. The jobs are the remote bank account refresh
 * and the fetching, saving and applying of card transaction files, for one company, for every
 * company listed in a system database, or for a single file. Each test builds a fresh company
 * database from the shared Payments rows and places provider files with Provide or by hand. It
 * then runs the job and compares query results, flattened to 'value|value;row' text, with the
 * expected strings.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Zalvario.Meep.Connector.Tests
{
    public class JobTests : IClassFixture<StandIns>
    {
        /// <summary>New 60 for payment 1, 30 for payment 2 and 70 for payment 3.</summary>
        private const string CardTransactions = @"CardTransactionId|TransactionId|PostedDateTime|CardTransactionAmount
5001|1001|2026-12-01 14:30:00|60.00
5002|1002|2026-12-01 15:00:00|30.00
5003|1003|2026-12-02 09:15:00|70.00
";

        /// <summary>
        /// Columns are payment id, amount used and status. Every Payments row starts at 40 used of
        /// 100 paid with status 0. Against Applied, payment 1 goes 40 + 60 = 100 and payment 2 goes
        /// 40 + 30 = 70, while payment 3, where 40 + 70 = 110 would pass its 100 paid, stays at 40.
        /// </summary>
        private const string AppliedSums = "select MEEP_PmtRcdId, MEEP_VcardAmountUsed, MEEP_VcardStatus from dbo.MEEP_Payment order by 1";

        /// <summary>Used 100 and CommitSucceed; 70 and CommitPartiallySucceed; unchanged.</summary>
        private const string Applied = "1|100.00000|1;2|70.00000|2;3|40.00000|0";

        private readonly StandIns standIns;

        public JobTests(StandIns standIns) => this.standIns = standIns;

        [Fact]
        public void Refresh_ReplacesAccountsInBatchesAndRelinksCheckbooks()
        {
            // Seeds an old account 9 and three checkbooks, with GONE linked to account 9 at type 2
            // and limit 100, to show what happens to links whose account disappears.
            var company = standIns.NewCompany(@"insert into dbo.MEEP_RemoteBankAcc_MSTR values (9, 'Old', 'Gone Bank', 1, 0)
insert into dbo.MEEP_ConfigCheckbook_SETP values ('FIRST', 1, 0, 0), ('SECOND', 2, 0, 0), ('GONE', 9, 2, 100)");
            // Three named accounts plus 498 generated ones with ids 100 to 597, 501 in all; the
            // generated ones carry no account type.
            var accounts = new[]
            {
                @"{""bankId"":1,""bankAccountName"":""Operating"",""bankName"":""First Bank"",""cardProviderAccountType"":""Pre-Funded""}",
                @"{""bankId"":2,""bankAccountName"":""Cards"",""bankName"":""First Bank"",""cardProviderAccountType"":""Credit"",""cardProviderCreditLimit"":5000.5}",
                @"{""bankId"":3,""bankAccountName"":""Plain"",""bankName"":""Second Bank"",""cardProviderAccountType"":null}"
            }.Concat(Enumerable.Range(100, 498).Select(id => $@"{{""bankId"":{id},""bankAccountName"":""A{id}"",""bankName"":""B""}}"));
            // The provider server reads the company folder, so this file is the account list
            // Refresh downloads.
            File.WriteAllText(Path.Combine(company.Folder, "bankaccounts.json"), "[" + string.Join(",", accounts) + "]");

            Assert.True(RemoteBankAccount.Refresh(company.ConnectionString, out var message), message);

            var cs = company.ConnectionString;
            // Account 9 is gone and all 501 downloaded accounts are present, so the table is
            // replaced rather than merged.
            Assert.Equal("501|597", StandIns.Query(cs, "select count(*), max(MEEP_Bank_Account_Id) from dbo.MEEP_RemoteBankAcc_MSTR"));
            // Columns are id, name, bank, type and credit limit. The null type is stored as 1,
            // like Pre-Funded, and only the Credit account has a limit.
            Assert.Equal("1|Operating|First Bank|1|0.00000;2|Cards|First Bank|2|5000.50000;3|Plain|Second Bank|1|0.00000",
                StandIns.Query(cs, "select * from dbo.MEEP_RemoteBankAcc_MSTR where MEEP_Bank_Account_Id < 100 order by 1"));
            // Each checkbook takes the type and limit of its linked account; GONE pointed at the
            // vanished account 9 and is reset to account 0, type 0, limit 0.
            Assert.Equal("FIRST|1|1|0.00000;GONE|0|0|0.00000;SECOND|2|2|5000.50000",
                StandIns.Query(cs, "select * from dbo.MEEP_ConfigCheckbook_SETP order by 1"));

            // Nothing listens on port 1 of the loopback address, so the next download fails.
            StandIns.Query(cs, "update dbo.MEEP_Config_SETP set MEEP_AcomUrl = 'http://127.0.0.1:1/'");
            Assert.False(RemoteBankAccount.Refresh(cs, out message));
            Assert.NotEmpty(message);
            // The failed refresh leaves the accounts from the previous run in place.
            Assert.Equal("501|597", StandIns.Query(cs, "select count(*), max(MEEP_Bank_Account_Id) from dbo.MEEP_RemoteBankAcc_MSTR"));
        }

        [Fact]
        public void ProcessPendingFiles_SavesAndAppliesOperationsAndRetriesDroppedFileOnce()
        {
            var company = standIns.NewCompany(StandIns.Payments);
            var cs = company.ConnectionString;
            Provide(company);

            // The first run downloads file 12 of bank 3, saves it under the in folder from the
            // settings row and applies its three transactions.
            Assert.True(VcardOperation.ProcessPendingFiles(cs, company.Name, out var message), message);
            Assert.Equal(Applied, StandIns.Query(cs, AppliedSums));
            // The saved copy is named after the file number and bank id plus a suffix, and holds
            // the downloaded text unchanged, header included.
            var saved = Directory.GetFiles(Path.Combine(company.Folder, "in"), "CardTransactions_12_3_*.txt");
            Assert.Equal(CardTransactions, File.ReadAllText(Assert.Single(saved)));

            // Files in in/Retry are picked up by later runs; this one is named as file 11 of bank
            // 3 and has no header line.
            var retry = Directory.CreateDirectory(Path.Combine(company.Folder, "in", "Retry")).FullName;
            File.WriteAllText(Path.Combine(retry, "CardTransactions_11_3_again.txt"), "5004|1002|2026-12-03 10:00:00|30.00");
            // Two more runs: the first takes the retry file and the second must not apply it
            // again, while the provider still offers file 12 both times.
            Assert.True(VcardOperation.ProcessPendingFiles(cs, company.Name, out message), message);
            Assert.True(VcardOperation.ProcessPendingFiles(cs, company.Name, out message), message);

            // The retry file is removed after its one pass.
            Assert.Empty(Directory.GetFiles(retry));
            // Payment 2 reaches 70 + 30 = 100 and turns to status 1; payments 1 and 3 are as after
            // the first run.
            Assert.Equal("1|100.00000|1;2|100.00000|1;3|40.00000|0", StandIns.Query(cs, AppliedSums));
            // Four operations after three runs means file 12 was stored once and the retry line
            // once, leaving the operation numbering at 5.
            Assert.Equal("1|1|5001;2|2|5002;3|3|5003;4|2|5004;VCCOperation|5", StandIns.Query(cs,
                "select MEEP_VcardOpRcdId, MEEP_PmtRcdId, MEEP_OperationTrxId from dbo.MEEP_VcardOperation order by 1 select * from dbo.ME_RecordNumbering"));

            // A unique index on the operation id and an existing row with id 1 make the first new
            // operation, which a fresh database numbers 1, collide.
            var keyed = standIns.NewCompany(StandIns.Payments + @"create unique index Op on dbo.MEEP_VcardOperation (MEEP_VcardOpRcdId)
insert into dbo.MEEP_VcardOperation values (1, 3, 4999, '2026-11-30', '1900-01-01', 0, 'old.txt')");
            Provide(keyed);
            // The failed save is reported as false rather than thrown.
            Assert.False(VcardOperation.ProcessPendingFiles(keyed.ConnectionString, keyed.Name, out message));
        }

        [Fact]
        public void ProcessAllPendingFiles_ProcessesListedCompaniesAndThrowsForOneWithoutSettings()
        {
            var first = standIns.NewCompany(StandIns.Payments);
            var second = standIns.NewCompany(StandIns.Payments);
            Provide(first);
            Provide(second);
            // The system database is named from the first company with a SYS prefix. Its
            // DB_Upgrade lists both companies under Utils.MeepDictionary and an OTHER row under
            // product 1.
            var system = standIns.ConnectionString("SYS" + first.Name);
            StandIns.Query(system, $@"create table dbo.DB_Upgrade (db_name char(15) not null, PRODID smallint not null)
insert into dbo.DB_Upgrade values ('{first.Name}', {Utils.MeepDictionary}), ('{second.Name}', {Utils.MeepDictionary}), ('OTHER', 1)");

            // Both listed companies end up in the same Applied state that a single-company run
            // gives.
            VcardOperation.ProcessAllPendingFiles(system);
            Assert.Equal(Applied, StandIns.Query(first.ConnectionString, AppliedSums));
            Assert.Equal(Applied, StandIns.Query(second.ConnectionString, AppliedSums));

            var bare = standIns.NewCompany("", withSettings: false);
            StandIns.Query(system, $"insert into dbo.DB_Upgrade values ('{bare.Name}', {Utils.MeepDictionary})");
            // A company without a settings row stops the whole run with an exception instead of
            // being skipped.
            var error = Assert.Throws<Exception>(() => VcardOperation.ProcessAllPendingFiles(system));
            Assert.Equal($"Invalid company {bare.Name}: no settings in dbo.MEEP_Config_SETP", error.Message);
        }

        [Fact]
        public void ImportPendingOperations_SavesAndAppliesOneFile()
        {
            var company = standIns.NewCompany(StandIns.Payments);
            Provide(company);
            // The configuration is filled from the company database before the import uses it.
            var configuration = new CompanyConfiguration { DatabaseName = company.Name };
            configuration.GetCompanyDetails(company.ConnectionString, company.Name);

            // 12 and 3 are the file number and bank id, matching the file Provide writes.
            Assert.True(VcardOperation.ImportPendingOperations(company.ConnectionString, configuration, 12, 3, out var message), message);
            Assert.Equal(Applied, StandIns.Query(company.ConnectionString, AppliedSums));
            // The provider server has no file 99, and the HTTP 404 status ends up in the message.
            Assert.False(VcardOperation.ImportPendingOperations(company.ConnectionString, configuration, 99, 3, out message));
            Assert.Contains("404", message);
        }

        /// <summary>The provider offers CardTransactions file 12 of bank 3.</summary>
        private static void Provide(Company company) =>
            File.WriteAllText(Path.Combine(company.Folder, AcomConnector.CardTransactions, "12_3.txt"), CardTransactions);
    }
}
