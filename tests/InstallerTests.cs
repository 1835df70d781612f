/*
 * Runs Setup.exe through the winhost launcher as a child process, with WINHOST_DIR and IIS_VERSION
 * set for it. It then checks what install and uninstall left behind: the host's metabase, shares,
 * services and registry files, the install log in the target folder, and the SQLite file the
 * product uses as its database. Each xUnit test gets a new instance, so the machine and target
 * folders are fresh every time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ElvaBex;
using Mono.Data.Sqlite;
using Xunit;

// ObnoTixInstaller run as InstallUtil runs it (the example Setup.exe), each test on a fresh stand-in
// Windows host (stubs/winhost) with a target folder laid out as the product's files are.
public class InstallerTests
{
    private readonly string machine = Repo.TempDir();
    /// <summary>
    /// The trailing slash matters because the installer and these tests append file names straight
    /// onto target, as in target + "IMDB".
    /// </summary>
    private readonly string target = Repo.TempDir() + "/";

    public InstallerTests()
    {
        // The two shared folders must exist beforehand, because creating a share on a missing
        // folder gives 24.
        Directory.CreateDirectory(target + "IMDB");
        Directory.CreateDirectory(target + "IMWeb/App_Data");
        // SZIMService.exe is a script that exits with 0, so starting the service leaves it
        // Running. SZIMWatchApp.exe touches watch-started, which lets a test see that it ran.
        File.WriteAllText(target + "SZIMService.exe", "#!/bin/sh\n");
        File.WriteAllText(target + "SZIMWatchApp.exe", "#!/bin/sh\ntouch " + target + "watch-started\n");
        Process.Start("chmod", "+x " + target + "SZIMService.exe " + target + "SZIMWatchApp.exe").WaitForExit();
        // Creates the database file with a single WebHost row whose value is empty, so the tests
        // can tell whether the installer filled it in.
        Sql("create table sysOptions(paramName, paramValue); insert into sysOptions values ('WebHost', '')", true);
    }

    /// <summary>
    /// With create set, the method runs a statement and returns its row count as text. Otherwise it
    /// returns the first column of the first row.
    /// </summary>
    private string Sql(string sql, bool create = false)
    {
        using (SqliteConnection db = new SqliteConnection("Data Source=" + target + "IMDB/SZIMDB.mdb"))
        {
            db.Open();
            SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            return create ? command.ExecuteNonQuery().ToString() : (string)command.ExecuteScalar();
        }
    }

    /// <summary>
    /// Runs Setup.exe under mono inside the winhost launcher and kills it after 60 seconds. It
    /// returns InstallLog.txt from the target folder, or null when the run wrote no log.
    /// </summary>
    private string Setup(int iisVersion, string args)
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Repo.Root, "stubs", "winhost"),
            "mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe") + "\" " + args)
            { UseShellExecute = false };
        start.EnvironmentVariables["WINHOST_DIR"] = machine;
        start.EnvironmentVariables["IIS_VERSION"] = iisVersion.ToString();
        Process setup = Process.Start(start);
        if (!setup.WaitForExit(60000)) setup.Kill();
        return File.Exists(target + "InstallLog.txt") ? File.ReadAllText(target + "InstallLog.txt") : null;
    }

    private string Install(int iisVersion, string iis, string port, string runsrv = "0")
    {
        // One value goes to both /runsrv and /run, so a test either starts the service and the
        // watch app together or starts neither.
        return Setup(iisVersion, "/targetDir=" + target + " /iis=" + iis + " /port=" + port + " /runsrv=" + runsrv + " /run=" + runsrv);
    }

    private string Host(string file)
    {
        return File.ReadAllText(Path.Combine(machine, file));
    }

    private string Registry(string name)
    {
        // Reads a value from the registry file the host keeps for the watch app. It gives null
        // when that file was never written. Single throws when the name is missing or appears
        // twice.
        string file = Path.Combine(machine, "registry/LocalMachine/software/szimwatchapp/values.xml");
        return File.Exists(file) ? XDocument.Load(file).Root.Elements().Single(v => (string)v.Attribute("name") == name).Value : null;
    }

    [Fact]
    public void InstallOnIis6MakesSiteSharesServiceKeyAndWebHost()
    {
        string log = Install(6, "localhost", "8081", "1");

        Assert.Contains("监控服务安装返回结果：The transacted install has completed: service SZIMService installed.", log);
        // On a fresh host the new site is expected to get ID 2. The later second-install test
        // expects ID 3.
        Assert.Contains("新建的站点ID=2", log);
        Assert.Contains("WEB服务安装返回结果：IIsWebServer='W3SVC/2'", log);
        Assert.Contains("保存服务器配置成功！", log);
        Assert.Contains("服务　SZIMService　启动成功！", log);
        // ServerBindings ":8081:" is IP, port and host name joined with colons, with IP and host
        // name empty. ServerState=2 shows that the site was started.
        Assert.Contains("W3SVC/2\tIIsWebServer\tServerComment=ObnoTix-RTX消息监控WEB服务\tServerBindings=:8081:\tServerState=2\n", Host("metabase.txt"));
        Assert.Contains("W3SVC/2/Root\tIIsWebVirtualDir\tPath=" + target + "\\IMWeb\tAppRoot=/LM/W3SVC/2/Root\tAppIsolated=False\t", Host("metabase.txt"));
        Assert.Equal("IMDB\t" + target + "\\IMDB\tS-1-5-32-544:2032127\nIMTempData\t" + target + "\\IMWeb\\App_Data\tS-1-5-32-544:2032127\n",
            Host("shares.txt"));
        Assert.Equal("SZIMService\tRunning\t" + target + "/SZIMService.exe\n", Host("services.txt"));
        // The five registry values are compared in this name order. VirtalDir is empty on IIS 6,
        // where a site is made instead of a virtual directory.
        Assert.Equal(new[] { target, "2", "ObnoTix-RTX消息监控WEB服务", "", "localhost" },
            new[] { "Path", "SiteID", "SiteName", "VirtalDir", "WebServer" }.Select(Registry));
        Assert.Equal("http://localhost:8081", Sql("select paramValue from sysOptions where paramName = 'WebHost'"));
        // The watch app is not awaited, so the test polls for its marker file for up to 50 × 100
        // ms, which is 5 seconds.
        for (int i = 0; i < 50 && !File.Exists(target + "watch-started"); i++) Thread.Sleep(100);
        Assert.True(File.Exists(target + "watch-started"));
    }

    [Fact]
    public void InstallGoesOnWhenTheServiceStopsRightAfterStarting()
    {
        // The service script now exits with 1, so starting it leaves the service Stopped. The
        // install must log the error and still finish.
        File.WriteAllText(target + "SZIMService.exe", "#!/bin/sh\nexit 1\n");
        string log = Install(6, "localhost", "8081", "1");

        Assert.Contains("启动监控服务错误：", log);
        Assert.StartsWith("SZIMService\tStopped\t", Host("services.txt"));
    }

    [Fact]
    public void InstallOnIis5MakesTheVirtualDirectoryAnewEachTime()
    {
        // On IIS 5 with port 80, WebHost gets no port and ends in the virtual directory name. A
        // second install on 8081 must leave exactly one ObnoTix-RTX row under site 1 and add the
        // port to WebHost.
        Install(5, "localhost", "80");
        Assert.Equal("http://localhost/ObnoTix-RTX", Sql("select paramValue from sysOptions where paramName = 'WebHost'"));
        string log = Install(5, "localhost", "8081");

        Assert.Contains("安装虚拟目录 ObnoTix-RTX 成功！", log);
        Assert.Single(Host("metabase.txt").Split('\n').Where(row => row.StartsWith("W3SVC/1/Root/ObnoTix-RTX\tIIsWebVirtualDir\t")
            && row.Contains("\tPath=" + target + "\\IMWeb\t") && row.Contains("\tAppIsolated=1")));
        Assert.Equal("http://localhost:8081/ObnoTix-RTX", Sql("select paramValue from sysOptions where paramName = 'WebHost'"));
        Assert.Equal("1", Registry("SiteID"));
    }

    [Fact]
    public void InstallStopsWhenTheWebServerCannotBeReached()
    {
        // "otherhost" is not this machine, so reaching its metabase throws. The log must end with
        // the abort message, with no site made, no registry file written and WebHost still empty.
        string log = Install(6, "otherhost", "8081");

        Assert.EndsWith("安装终止！WEB服务器连接失败，请确认输入的安装服务器地址正确并已安装IIS服务！\n", log);
        Assert.DoesNotContain("W3SVC/2", Host("metabase.txt"));
        Assert.Null(Registry("Path"));
        Assert.Equal("", Sql("select paramValue from sysOptions where paramName = 'WebHost'"));
    }

    [Fact]
    public void SecondInstallDeletesTheOldServiceAndTakesTheNextSite()
    {
        Install(6, "localhost", "8081", "1");
        // Deleting the log first means the log read below holds only the second run.
        File.Delete(target + "InstallLog.txt");
        string log = Install(6, "localhost", "8082");

        Assert.Contains("监控服务安装返回结果：The transacted install has completed: service SZIMService installed.", log);
        // The second install runs with runsrv=0, so the reinstalled service stays Stopped.
        Assert.StartsWith("SZIMService\tStopped\t", Host("services.txt"));
        Assert.Contains("W3SVC/3\tIIsWebServer\tServerComment=ObnoTix-RTX消息监控WEB服务\tServerBindings=:8082:", Host("metabase.txt"));
    }

    [Theory]
    [InlineData(5)]
    [InlineData(6)]
    public void UninstallRemovesServiceSiteOrVirtualDirectoryAndTarget(int iisVersion)
    {
        // Runs for both IIS versions. After /u, no metabase row may mention the target, site 1's
        // Root must remain, services.txt must be empty and the target folder must be gone.
        Install(iisVersion, "localhost", "8081");
        Assert.Contains(target, Host("metabase.txt"));
        Setup(iisVersion, "/u");

        Assert.DoesNotContain(target, Host("metabase.txt"));
        Assert.Contains("W3SVC/1/Root\t", Host("metabase.txt"));
        Assert.Equal("", Host("services.txt"));
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void SharingAndDatabaseHelpersReportTheirErrors()
    {
        // The installer's helpers are called in this process rather than through Setup, so the
        // host folder is set here as well.
        Environment.SetEnvironmentVariable("WINHOST_DIR", machine);
        ObnoTixInstaller installer = new ObnoTixInstaller();

        // A share name that differs only in case gives 22, because names are compared ignoring
        // case. A folder that does not exist gives 24. Deleting a share that does not exist still
        // gives 0.
        Assert.Equal(0u, installer.ShareDir("", 10, "IMDB", "", target + "IMDB"));
        Assert.Equal(22u, installer.ShareDir("", 10, "imdb", "", target + "IMWeb"));
        Assert.Equal(24u, installer.ShareDir("", 10, "Other", "", target + "missing"));
        Assert.Equal(0u, installer.DelShareName("Unknown"));
        Assert.Equal("IMDB\t" + target + "IMDB\tS-1-5-32-544:2032127\n", Host("shares.txt"));
        Assert.Equal(0u, installer.DelShareName("IMDB"));
        Assert.Equal("", Host("shares.txt"));
        Assert.Equal(0, installer.ExecuteNonQuery("update sysOptions set paramValue = 'x'"));
    }
}
