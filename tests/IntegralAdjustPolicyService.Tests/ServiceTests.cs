/*
 * Tests the service's INI-driven settings, its installer and its start/stop cycle. Every test
 * wraps its changes in an IniChange, so the INI beside the test assembly is restored afterwards.
 * The run test drives the protected lifecycle methods by reflection. It sets the policy time to
 * the current minute and an empty connection string, then waits on the dated log file it expects
 * the service to write. It ends the worker thread before reading that log.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace IntegralAdjustPolicyService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void SettingsComeFromTheIniAndInstallNamesFallBack()
        {
            // Set calls chain on one IniChange, and disposing it restores the whole file,
            // including keys set blank here.
            using (new IniChange().Set("Hour", "7").Set("Minute", "x5").Set("InstallServiceName", "").Set("InstallServiceDisplayName", ""))
            {
                // A non-numeric minute like "x5" reads back as 0, and blank install names fall
                // back to ServiceName.
                Assert.Equal(7, Configure.ConfigData.Hour);
                Assert.Equal(0, Configure.ConfigData.Minute);
                Assert.Equal(Configure.ServiceName, Configure.ConfigData.InstallServiceName);
                Assert.Equal(Configure.ServiceName, Configure.ConfigData.InstallServiceDisplayName);
            }
        }

        [Fact]
        public void InstallerTakesTheNamesFromTheIni()
        {
            using (new IniChange().Set("InstallServiceName", "MemberPolicy").Set("InstallServiceDisplayName", "会员等级策略"))
            {
                // Single throws unless the installer holds exactly one ServiceInstaller.
                ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();

                Assert.Equal("MemberPolicy", installer.ServiceName);
                Assert.Equal("会员等级策略", installer.DisplayName);
                Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
            }
        }

        [Fact]
        public void OnStartRunsThePolicyAtTheSetMinuteAndOnStopEndsTheThread()
        {
            // Keeps the run and the check within one minute.
            if (DateTime.Now.Second > 50) Thread.Sleep((61 - DateTime.Now.Second) * 1000);

            // Read after any wait, so Hour and Minute match the minute the service checks.
            DateTime now = DateTime.Now;
            string logDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The service is expected to name its log PS plus the date, e.g. PS20240105.log.
            string logFile = Path.Combine(logDir, "PS" + now.ToString("yyyyMMdd") + ".log");
            Directory.CreateDirectory(logDir);

            using (new IniChange().Set("Hour", now.Hour.ToString()).Set("Minute", now.Minute.ToString()).Set("ConnectionString", "").Set("LogDir", logDir))
            {
                // global:: is needed because inside this namespace the bare name would resolve to
                // the namespace, not the class.
                global::IntegralAdjustPolicyService.IntegralAdjustPolicyService service = new global::IntegralAdjustPolicyService.IntegralAdjustPolicyService();
                BindingFlags hidden = BindingFlags.Instance | BindingFlags.NonPublic;

                // mono-service, like the SCM, calls the protected OnStart and OnStop.
                typeof(ServiceBase).GetMethod("OnStart", hidden).Invoke(service, new object[] { new string[0] });

                // Polls every 100 ms for up to about 10 seconds until the log shows the "====="
                // marker.
                for (int i = 0; i < 100 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains("=====")); i++) Thread.Sleep(100);

                typeof(ServiceBase).GetMethod("OnStop", hidden).Invoke(service, null);

                // The worker thread sits in a non-public field; joining it shows OnStop ended it
                // within 5 seconds.
                Thread thread = (Thread)service.GetType().GetField("ResetIntegralThread", hidden).GetValue(service);
                Assert.True(thread.Join(5000));

                string log = File.ReadAllText(logFile);
                Assert.Contains("开始执行会员积分等级策略。", log);
                Assert.Contains("数据库连接字符串不存在，终止操作。", log);
            }
        }
    }
}
