/*
 * Applies a VIP grade policy once per day against a SQL Server database. DoResetIntegral opens one
 * connection, reads the zone code and the policy table, and backfills a first history row for
 * members who have none. It then calls ChangeData for each active member. ChangeData checks
 * whether the member's grade period has ended and measures the member's purchases, deposits or
 * cumulative amount for that period. It then either records a renewal, or in one transaction cuts
 * points, records a downgrade and lowers the grade, and recurses with the lower grade. GetIntegral
 * and GetMaxVipAddIntegralID supply the point adjustment, and every step logs to one dated file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Torvoza.Core;

namespace IntegralAdjustPolicyService
{
    public class ResetIntegral
    {
        /// <summary>
        /// Set for the length of a run so that a second call made during a run returns at once; the
        /// finally block clears it even when the run fails.
        /// </summary>
        private static bool running = false;
        public static void DoResetIntegral(DateTime Date)
        {
            if (running) return;
            running = true;

            string logDir = Configure.ConfigData.LogDir;
            // Gives one log file per run date, for example LogDir C:\logs produces C:\logs\PS
            // followed by the eight-digit run date and .log.
            string logFile = string.Format("{0}\\PS{1}.log", logDir, Date.ToString("yyyyMMdd"));

            try
            {
                Utils.WriteLog(logFile, "开始执行会员积分等级策略。");

                //获取连接字符串
                string connstr = Configure.ConfigData.ConnectionString;

                if (string.IsNullOrEmpty(connstr))
                {
                    Utils.WriteLog(logFile, "数据库连接字符串不存在，终止操作。");
                    // Returning inside try still runs the finally block, so the separator line is
                    // written and running is cleared.
                    return;
                }

                //获取开始时间
                DateTime begin = DateTime.Now;

                using (SqlConnection conn = new SqlConnection(connstr))
                {
                    conn.Open();

                    Utils.WriteLog(logFile, "正在整理相关数据。");

                    string sql = string.Empty;

                    //获取区域代码
                    string zone = string.Empty;

                    sql = "SELECT Data FROM Options WHERE Name='zone'";

                    SqlCommand comm = new SqlCommand(sql, conn);

                    // Every command in this class gets the same 600-second timeout.
                    comm.CommandTimeout = 600;

                    // The zone is trimmed and right-padded with '0' to at least three characters.
                    // For example "12" becomes "120" and a missing option becomes "000", while
                    // longer values are kept. It prefixes adjustment slip IDs.
                    zone = ConvertService.ConvertToString(comm.ExecuteScalar()).Trim().PadRight(3, '0');

                    DataTable dtPolicy = null;

                    // When a grade has several rows, ChangeData uses the first one the filter
                    // returns, which under this ordering is the row with the smallest
                    // ConsumedCycle.
                    sql = "SELECT * FROM IntegralAdjustPolicy ORDER BY VipGrade,ConsumedCycle";

                    SqlDataAdapter sda = new SqlDataAdapter(sql, conn);

                    dtPolicy = new DataTable();
                    sda.Fill(dtPolicy);


                    //1.如果之前没有记录，则先补上一条默认记录（第一次执行时）
                    sql = @"INSERT INTO VipGradeChangeList(Vip,OldVipGrade,NewVipGrade,ChangeDate,Remark)
                                    SELECT Vip,VipGrade,VipGrade,Input_Date,'新增'
                                    FROM CustomerVip a
                                    WHERE NOT EXISTS(SELECT 0 FROM VipGradeChangeList WHERE Vip=a.Vip)";

                    comm = new SqlCommand(sql, conn);
                    comm.CommandTimeout = 600;

                    // Gives each member with no history a row with equal old and new grade, dated
                    // at Input_Date, so the following MAX(ChangeDate) has a period start. Members
                    // already listed are skipped, so repeated runs add nothing.
                    comm.ExecuteNonQuery();


                    //2.取得以下所有VIP信息：VIP卡，VIP等级，VIP等级最后一次变更时间
                    DataTable dtVip = null;
                    // Only members whose Status is null or the normal value, and whose Flag is
                    // null or 0, are processed. The lapse step sets Flag=1, so expired members
                    // drop out of later runs. The LEFT JOIN keeps members without history rows.
                    sql = @"SELECT a.Vip,a.VipGrade,MAX(b.ChangeDate) ChangeDate
                                        FROM CustomerVip a
                                            LEFT JOIN VipGradeChangeList b ON a.Vip=b.Vip
                                        WHERE ISNULL(a.Status,'正常')='正常' AND ISNULL(a.Flag,0)=0
                                        GROUP BY a.Vip,a.VipGrade";

                    sda = new SqlDataAdapter(sql, conn);

                    dtVip = new DataTable();
                    sda.Fill(dtVip);

                    foreach (DataRow dr in dtVip.Rows)
                    {
                        string vip = ConvertService.ConvertToString(dr["Vip"]);
                        string vipGrade = ConvertService.ConvertToString(dr["VipGrade"]);
                        // A null ChangeDate converts to DateTime.MinValue, which puts the period
                        // end far in the past, so the policy applies at once.
                        DateTime changeDate = ConvertService.ConvertToDateTime(dr["ChangeDate"]).Date;

                        // Counts affected rows for this member across every recursion level; it is
                        // reset for each member.
                        int effectCount = 0;

                        //修改相关资料
                        if (ChangeData(conn, logFile, zone, vip, vipGrade, changeDate, dtPolicy, ref effectCount))
                        {
                            Utils.WriteLog(logFile, string.Format("VIP[{0}]执行降级策略成功,影响行数为{1}条。", vip, effectCount));
                        }
                        else
                        {
                            Utils.WriteLog(logFile, string.Format("VIP[{0}]执行降级策略发生错误,影响行数为{1}条。", vip, effectCount));
                        }
                    }
                }

                // Elapsed time is printed as a TimeSpan. This line is skipped when the connection
                // string is missing, because that path returns early.
                Utils.WriteLog(logFile, string.Format("执行会员积分等级策略完毕，耗时{0}。", DateTime.Now - begin));
            }
            catch (Exception ex)
            {
                // Any exception not caught in ChangeData, such as a failed connection or a failing
                // amount query, ends the whole run; members not yet reached wait for the next
                // scheduled day.
                Utils.WriteLog(logFile, string.Format("执行会员积分等级策略失败，{0}。", ex.Message));
            }
            finally
            {
                Utils.WriteLog(logFile, "=====================================================");
                running = false;
            }
        }


        /// <summary>
        /// 数据更新
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="logFile">错误日志</param>
        /// <param name="vip">VIP卡号</param>
        /// <param name="vipGrade">VIP等级</param>
        /// <param name="dtPolicy">策略数据表</param>
        /// <param name="effectCount">影响列数</param>
        static bool ChangeData(SqlConnection conn, string logFile, string zone, string vip, string vipGrade, DateTime changeDate, DataTable dtPolicy, ref int effectCount)
        {
            changeDate = changeDate.Date;

            // Applies one policy level to one member and returns true unless a database step
            // failed. If the grade has no policy row, or its period has not ended, it returns true
            // without changes. Otherwise a renewal ends the recursion, and a downgrade calls this
            // method again with the new grade and the old period end as the new start. A member
            // several periods overdue can therefore drop more than one grade in a single run.
            DataView dv = new DataView(dtPolicy);

            // Doubling quotes keeps the filter expression valid for grade values that contain an
            // apostrophe.
            dv.RowFilter = string.Format("VipGrade='{0}'", vipGrade.Replace("'", "''"));

            if (dv.Count>0)
            {
                DataRowView dr = dv[0];

                int consumedCycle = ConvertService.ConvertToInt(dr["ConsumedCycle"]);//消费周期
                int mode = ConvertService.ConvertToInt(dr["Mode"]);//计算模式,0:消费，1:交纳续费额度，2:累计续费金额
                
                // For example, a 90-day cycle counted from the last change day gives the end day,
                // and the policy is due once that day is today or earlier; a zero cycle makes the
                // change day itself the end day.
                DateTime endDate = changeDate.AddDays(consumedCycle).Date;

                if (endDate <= DateTime.Today)
                {
                    decimal consumedAmount = ConvertService.ConvertToDecimal(dr["ConsumedAmount"]);//消费金额
                    string downPolicy = ConvertService.ConvertToString(dr["DownPolicy"]);//降级策略(降级VIP等级)
                    int integralPolicy = ConvertService.ConvertToInt(dr["IntegralPolicy"]);//继续累积的积分情况(0:保留,1:根据满足情况只保留0,2:根据满足情况只保留50%)
                    bool lapse = ConvertService.ConvertToBool(dr["Lapse"]);//到期后失效
                    
                    
                    decimal amountConsumed = 0.0M;

                    Utils.WriteLog(logFile, string.Format("当前等级:{0},变更类型:{1}", vipGrade, mode.ToString()));

                    if (mode == 0)
                    {
                        //获取当前所剩积分，得到消费金额的算法，（销售金额-退货金额，使用数据库的单价，数量）
                        //1.售出金额
                        string sql = @"SELECT SUM(b.Quantity*b.DiscountPrice) Amount
                                        FROM vn_Check a
									        INNER JOIN vn_CheckGoods b ON a.CheckID=b.CheckID									
									        WHERE a.Posted=1 AND a.CheckDate>@BeginDate AND a.CheckDate<=@EndDate
                                            AND a.Vip_Card=@Vip
                                      ";

                        SqlCommand comm = new SqlCommand(sql, conn);
                        comm.CommandTimeout = 600;
                        comm.Parameters.AddWithValue("@Vip", vip);
                        // Both bounds are midnights, so records stamped later on the change day
                        // count, and records after midnight on the end day do not.
                        comm.Parameters.AddWithValue("@BeginDate", changeDate);
                        comm.Parameters.AddWithValue("@EndDate", endDate);

                        // SUM over no matching rows returns NULL, which ConvertToDecimal turns
                        // into 0.
                        amountConsumed = ConvertService.ConvertToDecimal(comm.ExecuteScalar());
                    }
                    else if (mode == 1)
                    {
                        // Uses the same period window as mode 0, summing PayAmount over posted
                        // deposits.
                        string sql = @"SELECT SUM(a.PayAmount) Amount
                                        FROM VipAddValue a									
									        WHERE a.Posted=1 AND a.VipAddValue_Date>@BeginDate AND a.VipAddValue_Date<=@EndDate
                                            AND a.Vip=@Vip
                                      ";

                        SqlCommand comm = new SqlCommand(sql, conn);
                        comm.CommandTimeout = 600;
                        comm.Parameters.AddWithValue("@Vip", vip);
                        comm.Parameters.AddWithValue("@BeginDate", changeDate);
                        comm.Parameters.AddWithValue("@EndDate", endDate);

                        amountConsumed = ConvertService.ConvertToDecimal(comm.ExecuteScalar());
                    }
                    else if (mode == 2)
                    {
                        // A global temporary table with a fresh name per call, so the procedure
                        // can fill it and this connection can read it back; concurrent runs do not
                        // collide. It is dropped once read, so the run's connection keeps none.
                        string tempTable = "##" + Guid.NewGuid().ToString().Replace("-", "").ToUpper();

                        string sql = "p_GetVipAmount";

                        SqlCommand comm = new SqlCommand(sql, conn);
                        comm.CommandTimeout = 600;
                        comm.CommandType = CommandType.StoredProcedure;
                        comm.Parameters.AddWithValue("@Vip", vip);
                        // The procedure receives the member and the temporary table's name, and
                        // the amount is then read back from that table.
                        comm.Parameters.AddWithValue("@DataTable", tempTable);

                        comm.ExecuteNonQuery();

                        // The extra SELECT 0 guarantees at least one row, so an empty table yields
                        // 0 instead of null.
                        sql = "SELECT Amount FROM [" + tempTable + "] UNION ALL SELECT 0 ";

                        comm = new SqlCommand(sql, conn);
                        comm.CommandTimeout = 600;
                        amountConsumed = ConvertService.ConvertToDecimal(comm.ExecuteScalar());

                        comm = new SqlCommand("DROP TABLE [" + tempTable + "]", conn);
                        comm.CommandTimeout = 600;
                        comm.ExecuteNonQuery();
                    }


                    // Modes 0 and 1 pass when the amount reaches the threshold, but mode 2 must
                    // exceed it. For example, with a threshold of 1000, an amount of 1000 keeps
                    // the grade in modes 0 and 1 and downgrades in mode 2. Any mode above 2 never
                    // passes and always downgrades.
                    bool reached = (mode < 2 && amountConsumed >= consumedAmount) || (mode == 2 && amountConsumed > consumedAmount);

                    if (reached)
                    {
                        //续卡
                        if (mode < 2)
                        {
                            // A renewal row dated now starts the member's next period, so the
                            // policy is not checked again until that period ends. Mode 2 writes no
                            // row, so its period start stays where it was and the check repeats on
                            // every later run.
                            string sql = @"
                                INSERT INTO VipGradeChangeList(Vip,OldVipGrade,NewVipGrade,ChangeDate,Remark)
                                VALUES(@Vip,@VipGrade,@VipGrade,@ChangeDate,'续卡')";

                            SqlCommand comm = new SqlCommand(sql, conn);
                            comm.CommandTimeout = 600;
                            comm.Parameters.AddWithValue("@Vip", vip);
                            comm.Parameters.AddWithValue("@VipGrade", vipGrade);
                            comm.Parameters.AddWithValue("@ChangeDate", DateTime.Now);

                            effectCount += comm.ExecuteNonQuery();
                        }

                        return true;
                    }
                    else
                    {
                        //降级
                        int count = 0;

                        //开启事务
                        SqlTransaction tran = null;

                        string sql;
                        SqlCommand comm;

                        try
                        {
                            //获取还有多少未过期积分
                            decimal integral = 0.0M;//到期时应该有的积分
                            string vipAddIntegralID = string.Empty;//积分调整单号

                            // Points and the next slip ID are read before the transaction opens,
                            // because SqlClient requires every command on a connection with an
                            // open transaction to be enlisted in it.
                            if (integralPolicy == 1 || integralPolicy == 2)
                            {
                                integral = GetIntegral(conn, vip, endDate);

                                vipAddIntegralID = GetMaxVipAddIntegralID(conn, zone);
                            }


                            // The point adjustment, history row, grade update and optional expiry
                            // are committed or rolled back together.
                            tran = conn.BeginTransaction();

                            //1.增加积分调整
                            if (integralPolicy == 1 || integralPolicy == 2)
                            {
                                if (integral > 0)
                                {
                                    // Policy 1 removes all remaining points and policy 2 removes
                                    // half, so 300 points becomes an adjustment of -300 or -150.
                                    // Policy 0, or any other value, skips the adjustment.
                                    decimal integralAdjust = (integralPolicy == 1 ? -integral : -(integral * 0.5M));

                                    //增加相应的积分调整单
                                    sql = @"INSERT INTO VIPAddIntegral
                                    (VipAddIntegralID,VipAddIntegral_Date,Manual_ID,VIP,Payment,Integral,Operator,Input_Date,Posted,PostedDate,PostUser,Remark)
                                    VALUES(@VipAddIntegralID,@VipAddIntegral_Date,'',@Vip,'',@Integral,'',@Input_Date,1,@Input_Date,'','自动调整')
                                ";

                                    comm = new SqlCommand(sql, conn);
                                    comm.CommandTimeout = 600;
                                    comm.Parameters.AddWithValue("@Vip", vip);
                                    comm.Parameters.AddWithValue("@VipAddIntegralID", vipAddIntegralID);
                                    // The slip is dated at the period end, entered with today's
                                    // date and written as already posted.
                                    comm.Parameters.AddWithValue("@VipAddIntegral_Date", endDate);
                                    comm.Parameters.AddWithValue("@Input_Date", DateTime.Today);
                                    comm.Parameters.AddWithValue("@Integral", integralAdjust);

                                    comm.Transaction = tran;
                                    count += comm.ExecuteNonQuery();
                                }
                            }


                            //2.插入VipGradeChangeList
                            sql = @"
                                    INSERT INTO VipGradeChangeList(Vip,OldVipGrade,NewVipGrade,ChangeDate,Remark)
                                    VALUES(@Vip,@VipGrade,@NewVipGrade,@ChangeDate,'降级')";

                            comm = new SqlCommand(sql, conn);
                            comm.CommandTimeout = 600;
                            comm.Parameters.AddWithValue("@Vip", vip);
                            comm.Parameters.AddWithValue("@VipGrade", vipGrade);
                            // downPolicy, the target grade from the policy row, is written both
                            // here and to CustomerVip, and it selects the policy for the next
                            // level.
                            comm.Parameters.AddWithValue("@NewVipGrade", downPolicy);
                            comm.Parameters.AddWithValue("@ChangeDate", DateTime.Now);

                            comm.Transaction = tran;

                            count += comm.ExecuteNonQuery();


                            //3.改变CustomerVip中的VipGrade
                            sql = @"UPDATE CustomerVip SET VipGrade=@NewVipGrade WHERE Vip=@Vip";

                            comm = new SqlCommand(sql, conn);
                            comm.CommandTimeout = 600;
                            comm.Parameters.AddWithValue("@Vip", vip);
                            comm.Parameters.AddWithValue("@NewVipGrade", downPolicy);

                            comm.Transaction = tran;

                            count += comm.ExecuteNonQuery();


                            //4.是否过期
                            if (lapse)
                            {
                                // Flag=1 removes the member from the member query of later runs,
                                // and ExpireDate records the period end.
                                sql = @"UPDATE CustomerVip SET Flag=1,ExpireDate=@ChangeDate WHERE Vip=@Vip";

                                comm = new SqlCommand(sql, conn);
                                comm.CommandTimeout = 600;
                                comm.Parameters.AddWithValue("@Vip", vip);
                                comm.Parameters.AddWithValue("@ChangeDate", endDate);

                                comm.Transaction = tran;

                                count += comm.ExecuteNonQuery();
                            }


                            tran.Commit();
                            // A committed step has nothing to roll back if the next level fails.
                            tran = null;

                            effectCount += count;

                            //进入下一级检测
                            return ChangeData(conn, logFile, zone, vip, downPolicy, endDate, dtPolicy, ref effectCount);
                        }
                        catch (Exception ex)
                        {
                            // This level's failures land here, and so do exceptions from a deeper
                            // level's amount queries, which run outside that level's try. After
                            // Commit, tran is null, so only an uncommitted level is rolled back
                            // and earlier levels stay committed.
                            if(tran!=null)tran.Rollback();

                            Utils.WriteLog(logFile, string.Format("更新发生错误,错误信息为{0}", ex.Message));

                            return false;
                        }
                    }
                }
                else
                {
                    // A period that has not ended, like a grade with no policy row below, counts
                    // as success with nothing changed.
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Runs p_VipGetIntegral for the member and the period end, and returns the Integral column
        /// of the first row, or 0 when no row comes back or the value is null.
        /// </summary>
        static decimal GetIntegral(SqlConnection conn, string vip, DateTime endDate)
        {
            SqlCommand comm = new SqlCommand("p_VipGetIntegral", conn);
            comm.CommandTimeout = 600;
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@Vip", vip);

            // Sends the period's end date as a yyyy-MM-dd string, so points earned after it are not cut.
            comm.Parameters.AddWithValue("@EndDate", endDate.ToString("yyyy-MM-dd"));

            SqlDataAdapter da = new SqlDataAdapter(comm);

            DataTable dt = new DataTable();
            da.Fill(dt);

            if (dt.Rows.Count >= 1)
            {
                return ConvertService.ConvertToDecimal(dt.Rows[0]["Integral"]);
            }
            else
            {
                return 0.0M;
            }
        }

        /// <summary>
        /// Builds the next adjustment slip ID as "V", the zone, and a six-digit counter. For
        /// example, with zone "120" and highest ID "V120000041", Substring(4) gives "000041", which
        /// becomes 42 and then "V120000042". With no match the result is "V120000001". MAX compares
        /// strings, so it follows numeric order only while counters keep six digits, and PadLeft
        /// does not cut a seventh digit.
        /// </summary>
        static string GetMaxVipAddIntegralID(SqlConnection conn, string zone)
        {
            string sql = "SELECT MAX(VipAddIntegralID) FROM VIPAddIntegral WHERE VipAddIntegralID LIKE @Pre";

            SqlCommand comm = new SqlCommand(sql, conn);
            comm.CommandTimeout = 600;

            comm.Parameters.AddWithValue("@Pre", "V" + zone + "%");

            string maxVipAddIntegralID = ConvertService.ConvertToString(comm.ExecuteScalar());

            if (string.IsNullOrEmpty(maxVipAddIntegralID))
            {
                return "V" + zone + "000001";
            }
            else
            {
                return "V" + zone + (ConvertService.ConvertToInt(maxVipAddIntegralID.Substring(4)) + 1).ToString().PadLeft(6, '0');
            }

        }
    }
}
