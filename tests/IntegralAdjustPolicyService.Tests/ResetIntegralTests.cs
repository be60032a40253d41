/*
 * Runs ResetIntegral.DoResetIntegral for today against the database reached through Db, then
 * checks what it wrote. Each fact inserts policies, members and their spending, top-ups or points,
 * dated as offsets from today. It then calls Run and compares the sorted grade-change history,
 * grades, point cuts, card flags and log text with the expected outcome. Every policy uses a
 * 30-day cycle, so only members whose grade changed 30 or more days ago are expected to be
 * reviewed.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace IntegralAdjustPolicyService.Tests
{
    /// <summary>
    /// The policy run against the SQL Server stand-in (stubs/SqlServer/start), on rows written here.
    /// </summary>
    public class ResetIntegralTests
    {
        static readonly DateTime Today = DateTime.Today;

        public ResetIntegralTests()
        {
            // xUnit creates the class anew for each fact, so every test starts from these emptied
            // tables. The zone 12 reappears in the expected point ids V120000001 and V120000002.
            Db.Execute(@"DELETE FROM Options; DELETE FROM IntegralAdjustPolicy; DELETE FROM CustomerVip; DELETE FROM VipGradeChangeList;
                         DELETE FROM vn_Check; DELETE FROM vn_CheckGoods; DELETE FROM VipAddValue; DELETE FROM VIPAddIntegral;
                         INSERT INTO Options(Name, Data) VALUES('zone', '12')");
        }

        [Fact]
        public void SpendingRenewsOrDowngradesAlongThePolicyChain()
        {
            Policy("Gold", 0, 1000, "Silver", 0, 0);
            Policy("Silver", 0, 500, "Basic", 0, 0);
            Member("M1", "Gold", 30);
            // M1's grade changed 30 days ago and 1200 was spent since, over Gold's 1000, so one
            // renewal row is expected.
            Spend("M1", 1200, 10);
            Member("M2", "Gold", 60);
            // M2's first cycle, 60 to 30 days ago, has only 100 spent, so Gold drops to Silver.
            // The following Silver cycle has 600, over 500, so Silver is renewed.
            Spend("M2", 100, 40);
            Spend("M2", 600, 5);
            // M3's cycle is only 10 days old, so nothing changes. M4 has no history row and is
            // expected to get a 新增 row dated by its Input_Date.
            Member("M3", "Gold", 10);
            Db.Execute("INSERT INTO CustomerVip(Vip, VipGrade, Input_Date) VALUES('M4', 'Gold', @p0)", Today.AddDays(-5));
            Member("M5", "Gold", 60);
            Db.Execute("UPDATE CustomerVip SET Status='冻结' WHERE Vip='M5'");

            Run();

            Assert.Equal("新增:Gold>Gold,续卡:Gold>Gold", History("M1"));
            Assert.Equal("新增:Gold>Gold,续卡:Silver>Silver,降级:Gold>Silver", History("M2"));
            Assert.Equal("Silver", Db.Scalar("SELECT VipGrade FROM CustomerVip WHERE Vip='M2'"));
            Assert.Equal("新增:Gold>Gold", History("M3"));
            Assert.Equal(Today.AddDays(-5), Db.Scalar("SELECT ChangeDate FROM VipGradeChangeList WHERE Vip='M4' AND Remark='新增'"));
            Assert.Equal("新增:Gold>Gold", History("M4"));
            Assert.Equal("新增:Gold>Gold", History("M5"));
        }

        [Fact]
        public void DowngradeCutsPointsAndExpiresTheCard()
        {
            Policy("P1", 0, 1000, "Basic", 1, 1);
            Policy("P2", 0, 1000, "Basic", 2, 0);
            // At the period end A holds 300 points, all cut under IntegralPolicy 1, while B's 300
            // is halved under IntegralPolicy 2 to -150. Only P1 sets Lapse, so only A gets Flag 1
            // and an ExpireDate at the period end.
            Member("A", "P1", 60);
            Points("A", 300, 45);
            // Earned after the period end (30 days ago): not part of the balance that is cut.
            Points("A", 50, 10);
            Member("B", "P2", 60);
            Points("B", 300, 45);

            Run();

            Assert.Equal(-300M, Db.Scalar("SELECT SUM(Integral) FROM VIPAddIntegral WHERE VIP='A' AND VipAddIntegralID LIKE 'V%'"));
            Assert.Equal(-150M, Db.Scalar("SELECT SUM(Integral) FROM VIPAddIntegral WHERE VIP='B' AND VipAddIntegralID LIKE 'V%'"));
            Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM VIPAddIntegral WHERE VipAddIntegralID IN ('V120000001', 'V120000002') AND VipAddIntegral_Date=@p0 AND Posted=1", Today.AddDays(-30))));
            Assert.Equal("Basic", Db.Scalar("SELECT VipGrade FROM CustomerVip WHERE Vip='B'"));

            DataRow a = Db.Table("SELECT Flag, ExpireDate FROM CustomerVip WHERE Vip='A'").Rows[0];
            Assert.Equal(1, a["Flag"]);
            Assert.Equal(Today.AddDays(-30), a["ExpireDate"]);
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT Flag FROM CustomerVip WHERE Vip='B'"));
        }

        [Fact]
        public void TopUpsInThePeriodAndCumulativeTopUps()
        {
            Policy("T1", 1, 500, "T0", 0, 0);
            Policy("C1", 2, 1000, "C0", 0, 0);
            // With Mode 1 only top-ups inside the cycle count. C's 600 five days ago renews T1,
            // while D's 600 forty days ago falls before the cycle, so D is downgraded.
            Member("C", "T1", 30);
            TopUp("C", 600, 5);
            Member("D", "T1", 30);
            TopUp("D", 600, 40);
            // With Mode 2 older top-ups count too. E's 800 + 300 = 1100 keeps C1 without a renewal
            // row, while F's 1000, equal to the amount, is still expected to downgrade.
            Member("E", "C1", 30);
            TopUp("E", 800, 100);
            TopUp("E", 300, 200);
            Member("F", "C1", 30);
            TopUp("F", 1000, 100);

            Run();

            Assert.Equal("新增:T1>T1,续卡:T1>T1", History("C"));
            Assert.Equal("新增:T1>T1,降级:T1>T0", History("D"));
            Assert.Equal("新增:C1>C1", History("E"));
            Assert.Equal("新增:C1>C1,降级:C1>C0", History("F"));
        }

        [Fact]
        public void FailingStepIsRolledBackAndLogged()
        {
            // The down grade's name is over twenty characters, which is expected to make the
            // downgrade fail. The point cut must be undone along with it (no V rows), H keeps
            // grade G with no Flag, and both error texts must be in the log.
            Policy("G", 0, 1000, "a grade name longer than twenty", 1, 1);
            Member("H", "G", 60);
            Points("H", 100, 45);

            string log = Run();

            Assert.Contains("VIP[H]执行降级策略发生错误", log);
            Assert.Contains("更新发生错误", log);
            Assert.Equal("新增:G>G", History("H"));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM VIPAddIntegral WHERE VipAddIntegralID LIKE 'V%'")));
            Assert.Equal("G", Db.Scalar("SELECT VipGrade FROM CustomerVip WHERE Vip='H' AND Flag IS NULL"));
        }

        /// <summary>
        /// Runs the policy with the log in a new folder and returns the log's text.
        /// </summary>
        static string Run()
        {
            // A new folder per run, so no earlier run's log file is read back.
            string logDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(logDir);

            using (new IniChange().Set("LogDir", logDir))
            {
                ResetIntegral.DoResetIntegral(Today);
            }

            return File.ReadAllText(Path.Combine(logDir, "PS" + Today.ToString("yyyyMMdd") + ".log"));
        }

        static void Policy(string grade, int mode, decimal amount, string downPolicy, int integralPolicy, int lapse)
        {
            Db.Execute("INSERT INTO IntegralAdjustPolicy(VipGrade, ConsumedCycle, Mode, ConsumedAmount, DownPolicy, IntegralPolicy, Lapse) VALUES(@p0, 30, @p1, @p2, @p3, @p4, @p5)",
                grade, mode, amount, downPolicy, integralPolicy, lapse);
        }

        /// <summary>
        /// A member whose grade last changed the given number of days ago.
        /// </summary>
        static void Member(string vip, string grade, int changedDaysAgo)
        {
            Db.Execute(@"INSERT INTO CustomerVip(Vip, VipGrade, Input_Date) VALUES(@p0, @p1, @p2);
                         INSERT INTO VipGradeChangeList(Vip, OldVipGrade, NewVipGrade, ChangeDate, Remark) VALUES(@p0, @p1, @p1, @p2, '新增')",
                vip, grade, Today.AddDays(-changedDaysAgo));
        }

        static void Spend(string vip, decimal amount, int daysAgo)
        {
            // Two units at half the amount make the check's goods total equal to amount. The check
            // is posted and dated 10:00 on that day, with a 12-character id cut from a GUID.
            Db.Execute(@"INSERT INTO vn_Check(CheckID, CheckDate, Posted, Vip_Card) VALUES(@p0, @p1, 1, @p2);
                         INSERT INTO vn_CheckGoods(CheckID, Quantity, DiscountPrice) VALUES(@p0, 2, @p3)",
                Guid.NewGuid().ToString("N").Substring(0, 12), Today.AddDays(-daysAgo).AddHours(10), vip, amount / 2);
        }

        static void TopUp(string vip, decimal amount, int daysAgo)
        {
            Db.Execute("INSERT INTO VipAddValue(Vip, PayAmount, VipAddValue_Date, Posted) VALUES(@p0, @p1, @p2, 1)", vip, amount, Today.AddDays(-daysAgo).AddHours(10));
        }

        static void Points(string vip, decimal points, int daysAgo)
        {
            // These ids start with I, apart from the V-prefixed rows the policy writes, which the
            // tests select with LIKE 'V%'.
            Db.Execute("INSERT INTO VIPAddIntegral(VipAddIntegralID, VipAddIntegral_Date, VIP, Integral, Posted) VALUES(@p0, @p1, @p2, @p3, 1)",
                "I" + Guid.NewGuid().ToString("N").Substring(0, 12), Today.AddDays(-daysAgo).AddHours(10), vip, points);
        }

        /// <summary>
        /// The member's grade changes as Remark:OldVipGrade>NewVipGrade, sorted.
        /// </summary>
        static string History(string vip)
        {
            DataTable changes = Db.Table("SELECT Remark, OldVipGrade, NewVipGrade FROM VipGradeChangeList WHERE Vip=@p0", vip);

            // Sorted ordinally, so the expected string does not depend on row order.
            return string.Join(",", changes.Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1] + ">" + r[2]).OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
