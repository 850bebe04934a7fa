using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AldaVo.Tests
{
    public class ServiceManagerTests
    {
        [Fact]
        public void FirstStartCreatesTheDatabaseAndServesTheWebAppUntilStopped()
        {
            var mariaDbData = Path.Combine(AppPaths.MariaDbDir, "data");
            if (Directory.Exists(mariaDbData)) Directory.Delete(mariaDbData, true);
            if (Directory.Exists(AppPaths.DataDir)) Directory.Delete(AppPaths.DataDir, true);
            using (var services = new ServiceManager())
            {
                Assert.True(services.StartMariaDB());
                Directory.CreateDirectory(AppPaths.DataDir);
                Assert.True(services.InitializeDatabase());
                Assert.True(services.StartApache());

                var creds = JObject.Parse(File.ReadAllText(AppPaths.DbCredentialsFile));
                Assert.Equal("brisadex", RunClient($"--user={creds["user"]} --password={creds["password"]} --host={creds["host"]} --port={creds["port"]} -N -e \"SELECT DATABASE()\" {creds["database"]}"));
                Assert.Contains("login page", Fetch(services.ApachePort, "login.php"));

                services.StopAll();
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, services.MariaDbPort));
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, services.ApachePort));
            }
        }

        [Fact]
        public void RestartServesAgain()
        {
            using (var services = new ServiceManager())
            {
                Assert.True(services.StartMariaDB() && services.StartApache());
                services.StopAll();
                Assert.True(services.StartMariaDB() && services.StartApache());
                Assert.Contains("setup page", Fetch(services.ApachePort, "install/setup.php"));
            }
        }

        [Fact]
        public void TakenPortMovesMariaDbToTheNextFreeOneAndTheCredentialsRecordIt()
        {
            var holder = new TcpListener(IPAddress.Loopback, 3307);
            holder.Start();
            try
            {
                using (var services = new ServiceManager())
                {
                    Assert.True(services.StartMariaDB());
                    Assert.Equal(3308, services.MariaDbPort);
                    Directory.CreateDirectory(AppPaths.DataDir);
                    Assert.True(services.InitializeDatabase());
                    Assert.Equal(3308, (int)JObject.Parse(File.ReadAllText(AppPaths.DbCredentialsFile))["port"]);
                }
            }
            finally
            {
                holder.Stop();
            }
        }

        [Fact]
        public void MissingMysqldFailsTheStartAndTheLogSaysWhy()
        {
            var mysqld = Path.Combine(AppPaths.MariaDbDir, "bin", "mysqld.exe");
            File.Move(mysqld, mysqld + ".away");
            try
            {
                using (var services = new ServiceManager())
                {
                    Assert.False(services.StartMariaDB());
                }
                Assert.Contains("ERROR: mysqld.exe not found at " + mysqld, File.ReadAllText(Path.Combine(AppPaths.LogsDir, "launcher.log")));
            }
            finally
            {
                File.Move(mysqld + ".away", mysqld);
            }
        }

        private static string RunClient(string arguments)
        {
            var client = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(AppPaths.MariaDbDir, "bin", "mariadb.exe"),
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var output = client.StandardOutput.ReadToEnd().Trim();
            client.WaitForExit();
            return output;
        }

        private static string Fetch(int port, string page) => new WebClient().DownloadString($"http://127.0.0.1:{port}/{page}");
    }
}
