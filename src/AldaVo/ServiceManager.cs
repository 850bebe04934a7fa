/*
 * Runs a bundled MariaDB server and an Apache web server as child processes on loopback ports,
 * writing their config files from templates or built-in defaults before each launch. StartMariaDB
 * picks a free port, initializes the data directory when its mysql system folder is missing,
 * writes my.ini and waits until the port accepts connections. InitializeDatabase then uses that
 * port to create an application database and user, and saves the credentials as JSON. StartApache
 * likewise picks a port, writes httpd.conf and waits for it. The chosen ports live in public
 * properties that the config writers, the shutdown command and callers all read, and StopAll (also
 * run by Dispose) stops Apache, then MariaDB.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace AldaVo
{
    public class ServiceManager : IDisposable
    {
        /// <summary>
        /// Handles to the running servers; null before the matching Start call and again after
        /// StopProcess has run for them.
        /// </summary>
        private Process _mariaDbProcess;
        private Process _apacheProcess;
        /// <summary>
        /// The defaults are the lowest ports of each search range; every Start call overwrites
        /// them, with 0 when no port in the range was free.
        /// </summary>
        public int ApachePort { get; private set; } = 8580;
        public int MariaDbPort { get; private set; } = 3307;

        /// <summary>
        /// Recomputed from AppPaths.LogsDir on every access rather than cached.
        /// </summary>
        private string LogFile => Path.Combine(AppPaths.LogsDir, "launcher.log");

        /// <summary>
        /// Returns true only when mysqld was launched and its port accepted a TCP connection within
        /// 30 seconds; every failure, including any thrown exception, is logged and reported as
        /// false.
        /// </summary>
        public bool StartMariaDB()
        {
            try
            {
                // FindAvailablePort returns 0 when none of 3307 through 3315 can be bound.
                MariaDbPort = FindAvailablePort(3307, 3315);
                if (MariaDbPort == 0) { Log("ERROR: No available port for MariaDB in range 3307-3315"); return false; }

                var mysqldExe = Path.Combine(AppPaths.MariaDbDir, "bin", "mysqld.exe");
                if (!File.Exists(mysqldExe)) { Log("ERROR: mysqld.exe not found at " + mysqldExe); return false; }

                var dataDir = Path.Combine(AppPaths.MariaDbDir, "data");
                // A data folder without its mysql system subfolder counts as uninitialized, and
                // any partial contents are deleted so the initializer starts from an empty
                // directory.
                if (!Directory.Exists(dataDir) || !Directory.Exists(Path.Combine(dataDir, "mysql")))
                {
                    Log("Initializing MariaDB data directory...");
                    if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
                    Directory.CreateDirectory(dataDir);

                    // The mariadb-install-db name is tried first and mysql_install_db second; if
                    // neither exists, mysqld itself is used below.
                    var installDb = Path.Combine(AppPaths.MariaDbDir, "bin", "mariadb-install-db.exe");
                    if (!File.Exists(installDb))
                        installDb = Path.Combine(AppPaths.MariaDbDir, "bin", "mysql_install_db.exe");

                    if (File.Exists(installDb))
                    {
                        var initProc = Process.Start(new ProcessStartInfo
                        {
                            FileName = installDb,
                            Arguments = $"--datadir=\"{dataDir}\"",
                            WorkingDirectory = AppPaths.MariaDbDir,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        });
                        // Waits at most 120000 ms; the output is read afterwards and each stream
                        // is logged only when it is non-empty.
                        initProc?.WaitForExit(120000);
                        var stdout = initProc?.StandardOutput.ReadToEnd() ?? "";
                        var stderr = initProc?.StandardError.ReadToEnd() ?? "";
                        Log($"install_db exit code: {initProc?.ExitCode}");
                        if (!string.IsNullOrEmpty(stdout)) Log("install_db stdout: " + stdout);
                        if (!string.IsNullOrEmpty(stderr)) Log("install_db stderr: " + stderr);
                    }
                    else
                    {
                        Log("No install_db binary found, attempting mysqld --initialize-insecure");
                        var initProc = Process.Start(new ProcessStartInfo
                        {
                            FileName = mysqldExe,
                            Arguments = $"--initialize-insecure --datadir=\"{dataDir}\" --basedir=\"{AppPaths.MariaDbDir}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        });
                        initProc?.WaitForExit(120000);
                        Log($"mysqld init exit code: {initProc?.ExitCode}");
                    }

                    // Success is judged by whether the mysql system folder now exists, not by
                    // either initializer's exit code.
                    if (!Directory.Exists(Path.Combine(dataDir, "mysql")))
                    {
                        Log("ERROR: MariaDB data directory initialization failed - mysql system tables not created");
                        return false;
                    }
                    Log("MariaDB data directory initialized successfully");
                }

                // Must run after the port is chosen so that {{MARIADB_PORT}} in my.ini is replaced
                // with the port just selected.
                WriteMariaDbConfig();

                var myIni = Path.Combine(AppPaths.MariaDbDir, "my.ini");
                // Kept in the field so StopProcess can shut this exact process down later.
                _mariaDbProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = mysqldExe,
                        Arguments = $"--defaults-file=\"{myIni}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                _mariaDbProcess.Start();
                Log($"MariaDB started (PID: {_mariaDbProcess.Id}, Port: {MariaDbPort})");
                // The server process keeps running even if this returns false because the port
                // never answered.
                return WaitForPort(MariaDbPort, 30);
            }
            catch (Exception ex)
            {
                Log("ERROR starting MariaDB: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Needs MariaDB already listening on MariaDbPort. The IF NOT EXISTS clauses let the SQL
        /// run again against an existing database, and a new 24-character password is generated on
        /// every call and written both into the SQL and into the credentials file.
        /// </summary>
        public bool InitializeDatabase()
        {
            try
            {
                // The first candidate that exists is used, so mariadb.exe is preferred over
                // mysql.exe.
                var mysqlCandidates = new[]
                {
                    Path.Combine(AppPaths.MariaDbDir, "bin", "mariadb.exe"),
                    Path.Combine(AppPaths.MariaDbDir, "bin", "mysql.exe")
                };
                string mysqlExe = null;
                foreach (var candidate in mysqlCandidates)
                {
                    if (File.Exists(candidate)) { mysqlExe = candidate; break; }
                }

                if (mysqlExe == null) { Log("ERROR: mysql.exe / mariadb.exe not found"); return false; }
                Log("Using client: " + mysqlExe);

                var dbPassword = GeneratePassword(24);
                var dbUser = "brisadex";
                var dbName = "brisadex";
                var initSql = $"CREATE DATABASE IF NOT EXISTS `{dbName}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;\n" +
                    $"CREATE USER IF NOT EXISTS '{dbUser}'@'localhost' IDENTIFIED BY '{dbPassword}';\n" +
                    $"GRANT ALL PRIVILEGES ON `{dbName}`.* TO '{dbUser}'@'localhost';\n" +
                    $"CREATE USER IF NOT EXISTS '{dbUser}'@'127.0.0.1' IDENTIFIED BY '{dbPassword}';\n" +
                    $"GRANT ALL PRIVILEGES ON `{dbName}`.* TO '{dbUser}'@'127.0.0.1';\n" +
                    "FLUSH PRIVILEGES;\n";
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = mysqlExe,
                        Arguments = $"-u root --port={MariaDbPort} --host=127.0.0.1",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                proc.Start();
                var stderr = "";
                // Stderr is collected asynchronously so its text can be included in the log if the
                // client exits with an error.
                proc.ErrorDataReceived += (s, e) => { if (e.Data != null) stderr += e.Data + "\n"; };
                proc.BeginErrorReadLine();
                // The whole SQL batch goes through stdin, and closing stdin marks the end of input
                // so the client runs the batch and exits.
                proc.StandardInput.WriteLine(initSql);
                proc.StandardInput.Close();
                // Gives the client 30 seconds; on timeout it is killed, and any error from Kill is
                // ignored.
                if (!proc.WaitForExit(30000))
                {
                    Log("ERROR: Database init timed out");
                    try { proc.Kill(); } catch { }
                    return false;
                }
                if (proc.ExitCode != 0)
                {
                    Log($"ERROR: Database init failed (exit {proc.ExitCode}): {stderr}");
                    return false;
                }
                Log("Database and user created successfully");

                // Writes host, port, user, password and database as indented JSON, replacing any
                // earlier file; the port recorded is the one MariaDB is using right now.
                var creds = new { host = "127.0.0.1", port = MariaDbPort, user = dbUser, password = dbPassword, database = dbName };
                File.WriteAllText(AppPaths.DbCredentialsFile, JsonConvert.SerializeObject(creds, Formatting.Indented));
                Log("Database initialized successfully");
                return true;
            }
            catch (Exception ex)
            {
                Log("ERROR initializing database: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as StartMariaDB, using ports 8580 through 8589 and a 15-second readiness
        /// wait.
        /// </summary>
        public bool StartApache()
        {
            try
            {
                ApachePort = FindAvailablePort(8580, 8589);
                if (ApachePort == 0) { Log("ERROR: No available port for Apache in range 8580-8589"); return false; }

                var httpdExe = Path.Combine(AppPaths.ApacheDir, "bin", "httpd.exe");
                if (!File.Exists(httpdExe)) { Log("ERROR: httpd.exe not found at " + httpdExe); return false; }

                // Written after the port is chosen so {{APACHE_PORT}} gets the selected value.
                WriteApacheConfig();

                var confFile = Path.Combine(AppPaths.ApacheDir, "conf", "httpd.conf");
                _apacheProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = httpdExe,
                        Arguments = $"-f \"{confFile}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                _apacheProcess.Start();
                Log($"Apache started (PID: {_apacheProcess.Id}, Port: {ApachePort})");
                // A false result leaves the httpd process running in _apacheProcess.
                return WaitForPort(ApachePort, 15);
            }
            catch (Exception ex)
            {
                Log("ERROR starting Apache: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Can be called more than once, because StopProcess returns at once for a field that is
        /// null or whose process has exited.
        /// </summary>
        public void StopAll()
        {
            StopProcess(ref _apacheProcess, "Apache");
            StopProcess(ref _mariaDbProcess, "MariaDB");
        }

        /// <summary>
        /// Takes the field by ref so the finally block can dispose the caller's Process and set the
        /// field itself to null.
        /// </summary>
        private void StopProcess(ref Process process, string name)
        {
            if (process == null || process.HasExited) return;
            try
            {
                Log($"Stopping {name} (PID: {process.Id})...");
                // MariaDB is first asked to shut down through mysqladmin as root on the current
                // port, waiting up to 10 seconds; the process is only killed if it is still
                // running after that.
                if (name == "MariaDB")
                {
                    var mysqlAdmin = Path.Combine(AppPaths.MariaDbDir, "bin", "mysqladmin.exe");
                    if (File.Exists(mysqlAdmin))
                    {
                        var p = Process.Start(new ProcessStartInfo
                        {
                            FileName = mysqlAdmin,
                            Arguments = $"-u root --port={MariaDbPort} --host=127.0.0.1 shutdown",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        });
                        p?.WaitForExit(10000);
                    }
                }
                if (!process.HasExited)
                {
                    // Kill(true) ends the process together with its child processes, then waits at
                    // most 5 seconds for the exit.
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
                Log(name + " stopped");
            }
            catch (Exception ex)
            {
                Log("Warning: Error stopping " + name + ": " + ex.Message);
            }
            finally
            {
                // Runs after success or error alike, so a later Start call always builds a new
                // Process object.
                process?.Dispose();
                process = null;
            }
        }

        /// <summary>
        /// Reads my.ini.template from the install runtime folder if it exists, otherwise uses the
        /// built-in text, fills in the placeholders, and overwrites my.ini on every call.
        /// </summary>
        private void WriteMariaDbConfig()
        {
            var templatePath = Path.Combine(AppPaths.InstallDir, "runtime", "mariadb", "my.ini.template");
            var configPath = Path.Combine(AppPaths.MariaDbDir, "my.ini");
            string config;
            if (File.Exists(templatePath))
                config = File.ReadAllText(templatePath);
            else
                config = "[mysqld]\n" +
                    "port = {{MARIADB_PORT}}\n" +
                    "bind-address = 127.0.0.1\n" +
                    "basedir = \"{{INSTALL_DIR}}/runtime/mariadb\"\n" +
                    "datadir = \"{{INSTALL_DIR}}/runtime/mariadb/data\"\n" +
                    "log_error = \"{{INSTALL_DIR}}/logs/mariadb_error.log\"\n" +
                    "innodb_buffer_pool_size = 128M\n" +
                    "max_connections = 50\n" +
                    "character-set-server = utf8mb4\n" +
                    "collation-server = utf8mb4_unicode_ci\n" +
                    "skip-networking = 0\n" +
                    "\n" +
                    "[client]\n" +
                    "port = {{MARIADB_PORT}}\n";
            // Turns backslashes into forward slashes before substitution, e.g. C:\Apps\Pos becomes
            // C:/Apps/Pos in the written paths.
            var installDirFwd = AppPaths.InstallDir.Replace("\\", "/");
            // The braced token must be replaced before the bare one: with C:/A as the folder,
            // "{{INSTALL_DIR}}/x" becomes "C:/A/x", whereas replacing INSTALL_DIR first would
            // leave "{{C:/A}}/x".
            config = config
                .Replace("{{INSTALL_DIR}}", installDirFwd)
                .Replace("INSTALL_DIR", installDirFwd)
                .Replace("{{MARIADB_PORT}}", MariaDbPort.ToString());
            File.WriteAllText(configPath, config);
        }

        private void WriteApacheConfig()
        {
            // Same template-or-default flow as WriteMariaDbConfig, but the template is taken from
            // Apache's own conf folder.
            var templatePath = Path.Combine(AppPaths.ApacheDir, "conf", "httpd.conf.template");
            var configPath = Path.Combine(AppPaths.ApacheDir, "conf", "httpd.conf");
            string config;
            if (File.Exists(templatePath))
                config = File.ReadAllText(templatePath);
            else
                config = GetDefaultApacheConfig();
            var installDirFwd = AppPaths.InstallDir.Replace("\\", "/");
            config = config
                .Replace("{{INSTALL_DIR}}", installDirFwd)
                .Replace("INSTALL_DIR", installDirFwd)
                .Replace("{{APACHE_PORT}}", ApachePort.ToString());
            File.WriteAllText(configPath, config);
        }

        private string GetDefaultApacheConfig() => "\n" +
            "ServerRoot \"{{INSTALL_DIR}}/runtime/apache\"\n" +
            "Listen 127.0.0.1:{{APACHE_PORT}}\n" +
            "ServerName 127.0.0.1:{{APACHE_PORT}}\n" +
            "\n" +
            "LoadModule access_compat_module modules/mod_access_compat.so\n" +
            "LoadModule authz_core_module modules/mod_authz_core.so\n" +
            "LoadModule dir_module modules/mod_dir.so\n" +
            "LoadModule log_config_module modules/mod_log_config.so\n" +
            "LoadModule mime_module modules/mod_mime.so\n" +
            "LoadModule rewrite_module modules/mod_rewrite.so\n" +
            "LoadModule php_module \"{{INSTALL_DIR}}/runtime/php/php8apache2_4.dll\"\n" +
            "\n" +
            "PHPIniDir \"{{INSTALL_DIR}}/runtime/php\"\n" +
            "\n" +
            "DocumentRoot \"{{INSTALL_DIR}}/app\"\n" +
            "<Directory \"{{INSTALL_DIR}}/app\">\n" +
            "    Options -Indexes +FollowSymLinks\n" +
            "    AllowOverride All\n" +
            "    Require local\n" +
            "</Directory>\n" +
            "\n" +
            "DirectoryIndex index.php login.php\n" +
            "AddType application/x-httpd-php .php\n" +
            "\n" +
            "ErrorLog \"{{INSTALL_DIR}}/logs/apache_error.log\"\n" +
            "CustomLog \"{{INSTALL_DIR}}/logs/apache_access.log\" common\n" +
            "LogLevel warn\n" +
            "\n" +
            "TypesConfig conf/mime.types\n";

        /// <summary>
        /// Scans the inclusive range and returns the first port that can be bound, e.g. 3308 when
        /// 3307 is busy and 3308 is free, or 0 when none can be bound.
        /// </summary>
        private static int FindAvailablePort(int start, int end)
        {
            for (int port = start; port <= end; port++)
                if (IsPortAvailable(port)) return port;
            return 0;
        }

        /// <summary>
        /// A port counts as free when a loopback listener can briefly start on it; any exception
        /// counts as busy.
        /// </summary>
        private static bool IsPortAvailable(int port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Polls with a TCP connect until the deadline, sleeping 500 ms after each failed attempt,
        /// so a 30-second timeout allows roughly 60 attempts plus the time spent connecting.
        /// </summary>
        private static bool WaitForPort(int port, int timeoutSeconds)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < deadline)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return true;
                    }
                }
                catch { Thread.Sleep(500); }
            }
            return false;
        }

        /// <summary>
        /// Each character is drawn uniformly by the cryptographic generator from 62 letters and
        /// digits (GetInt32(62) yields 0 to 61). With no quotes possible, the password can be
        /// placed inside the SQL string literals unchanged.
        /// </summary>
        private static string GeneratePassword(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++) sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
            return sb.ToString();
        }

        /// <summary>
        /// Creates the log folder on each call, and any I/O error is swallowed so logging never
        /// throws into its callers.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch { }
        }

        public void Dispose() => StopAll();
    }
}
