/*
 * Runs the polling loop behind the service thread. Each pass re-reads Hour and Minute from the INI
 * file, sleeps about a millisecond, and calls DoResetIntegral with today's date when the clock is
 * in that minute. lastExec holds the scheduled moment already served, so the rest of that minute
 * does not trigger a second run. The loop never returns and ends only when the thread is aborted.
 */
using System;
using System.Threading;

namespace IntegralAdjustPolicyService
{
    class Threads
    {
        #region ResetIntegralThread() 线程:重置积分
        /// <summary>
        /// 线程:重置积分
        /// </summary>
        public static void ResetIntegralThread()
        {
            DateTime lastExec = DateTime.MinValue;

            while (true)
            {
                //读取执行时间
                int hour = Configure.ConfigData.Hour;
                int min = Configure.ConfigData.Minute;

                Thread.Sleep(1);

                DateTime curTime = DateTime.Now;
                // Today's scheduled moment. A new day, or a changed Hour or Minute, gives a value
                // different from lastExec and so allows another run.
                DateTime laterTime = curTime.Date.Add(new TimeSpan(hour, min, 0));

                if (lastExec == laterTime)
                {
                    continue;
                }

                if (hour == curTime.Hour && min == curTime.Minute)
                {
                    //执行操作
                    ResetIntegral.DoResetIntegral(curTime.Date);
                    lastExec = laterTime;
                }
                else
                {
                    continue;
                }
            }
        }
        #endregion
    }
}
