/*
 * Sets up and removes a Windows application as a custom install action. Install shares two data
 * folders, reinstalls a Windows service through InstallUtil, publishes the web folder under IIS,
 * records the layout in the registry, writes the web address into an Access database, and can
 * optionally start the service and an executable. The IIS major version picks the web path:
 * version 5 or lower adds a virtual directory to site 1 through ADSI, while higher versions
 * connect over WMI and create a new site with the next free ID. Connect must succeed before any
 * WMI-based method runs, because they all use the shared _scope. Uninstall reads back the registry
 * values Install wrote so it can remove the service, the site or virtual directory, and the
 * install folder. Most helpers swallow exceptions and report through return values or the log
 * file.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.DirectoryServices;
using System.Management;
using System.IO;
using System.Data;
using System.Data.OleDb;
using Microsoft.Win32;
using System.Diagnostics;
using System.ServiceProcess;

namespace ElvaBex
{
    /// <summary>
    /// Marked so the installer tooling finds and runs this class; Install and Uninstall receive
    /// their settings through Context.Parameters and the saved state.
    /// </summary>
    [RunInstaller(true)]
    public class ObnoTixInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Web server host name from the iis install parameter. It is used in ADSI and WMI paths
        /// and in the web address written to the database, and it is saved as the WebServer
        /// registry value.
        /// </summary>
        private string iis;
        /// <summary>
        /// Port from the port install parameter; a value of 80 is left out of the saved web
        /// address.
        /// </summary>
        private string port;
        /// <summary>
        /// Schema class given to ADSI when CreateWebVDir adds a virtual directory under a site
        /// root.
        /// </summary>
        public static string VirDirSchemaName = "IIsWebVirtualDir";
        /// <summary>
        /// Set by Connect; IsConnected treats null here as not connected.
        /// </summary>
        private string _target;         // Name of target computer
        private DirectoryEntry _iisServer;
        /// <summary>
        /// WMI scope for the IIS provider namespace, created and connected by Connect.
        /// IsWebSiteExists, CreateWebSite and CreateServerBinding all query through it, so Connect
        /// must succeed first.
        /// </summary>
        private ManagementScope _scope;
        private ConnectionOptions _connection;

        /// <summary>
        /// 清除所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on an explicit Dispose, not from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码
        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        private System.ComponentModel.IContainer components = null;
        #endregion

        public ObnoTixInstaller()
            : base()
        { 
               //该调用是设计器必需的。
            InitializeComponent();
        }

        /// <summary>
        /// Records the install layout under HKLM\SOFTWARE so getDBPath and Uninstall can find it
        /// later; the value names here must stay identical to the ones read there, including
        /// VirtalDir. The WebServer value comes from the iis field, so Install must have set it
        /// first. Example: path C:\App gives DBPath C:\App\IMDB\SZIMDB.mdb.
        /// </summary>
        private void WriteRegistryKey(string path, string siteId, string siteName, string vDir)
        {
            RegistryKey my = Registry.LocalMachine;
            // Opened writable because CreateSubKey needs write access to the parent key.
            // CreateSubKey opens the key if it already exists, so reinstalling overwrites the
            // stored values.
            RegistryKey rsg = my.OpenSubKey("SOFTWARE", true);
            RegistryKey yg = rsg.CreateSubKey("SZIMWatchApp");
            yg.SetValue("DBPath", path + "\\IMDB\\SZIMDB.mdb");
            yg.SetValue("Path", path);
            yg.SetValue("SiteID", siteId);
            yg.SetValue("SiteName", siteName);
            yg.SetValue("VirtalDir", vDir);
            yg.SetValue("WebServer", iis);
            yg.Close();
            rsg.Close();
        }
 
        /// <summary>
        /// Reads the ASP.NET 2.0 install folder, where InstallUtil.exe is looked up. If the key is
        /// missing, the null key throws inside the try and an empty string comes back, leaving a
        /// command of just \InstallUtil.exe.
        /// </summary>
        private string getAspNetBinPath()
        {
            string ret = "";
            try
            {
                RegistryKey my = Registry.LocalMachine;
                RegistryKey rsg = my.OpenSubKey("Software\\Microsoft\\ASP.NET\\2.0.50727.0", false);
                ret = rsg.GetValue("Path", "").ToString();
                rsg.Close();
            }
            catch
            {
            }
 
            return ret;
        }

        /// <summary>
        /// Derives the database folder from the Path value WriteRegistryKey stored, so C:\App
        /// becomes C:\App\IMDB. A missing key or value yields an empty string and no suffix is
        /// appended.
        /// </summary>
        private string getDBPath()
        {
            string ret = "";
            try
            {
                RegistryKey my = Registry.LocalMachine;
                RegistryKey rsg = my.OpenSubKey("SOFTWARE\\SZIMWatchApp", false);
                ret = rsg.GetValue("Path", "").ToString();
                rsg.Close();
            }
            catch
            {
            }
 
            if ( !ret.Equals(""))  ret += "\\IMDB";
            return ret;
        }
        /// <summary>
        /// Builds a Jet OLE DB connection string for the database file in the folder from
        /// getDBPath, so it only points at the installed file after WriteRegistryKey has run.
        /// </summary>
        private string GetDBAccessConnString()
        {
            string connect="Provider=Microsoft.Jet.OLEDB.4.0;";
            connect = connect + "Data Source=" + getDBPath()
                + "\\SZIMDB.mdb;User ID=Admin;Jet OLEDB:Database Password=DB_PASSWORD_PLACEHOLDER" ;
            return connect;
        }

        /// <summary>
        /// Runs one SQL statement against the installed database and returns the affected row
        /// count. Any failure, including failing to open the connection, returns 0, so a result of
        /// 0 covers both an error and a statement that matched no rows.
        /// </summary>
        public int ExecuteNonQuery(string cmdText)
        {
            try
            {
                OleDbCommand myCmd = new OleDbCommand();
                using (OleDbConnection conn = new OleDbConnection(this.GetDBAccessConnString()))
                {
                    conn.Open();
                    myCmd.Connection = conn;
                    myCmd.CommandText = cmdText;
                    myCmd.CommandType = CommandType.Text;
                    int i = myCmd.ExecuteNonQuery();
                    conn.Close();
                    return i;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Binds the WMI scope for the IIS provider on the server named by iis. Returns false when
        /// iis is unset or the connection throws; otherwise it returns the scope's own connected
        /// state through IsConnected.
        /// </summary>
        public bool Connect()
        {
            if (iis == null) return false;

            try
            {
                _iisServer = new DirectoryEntry("IIS://" + iis + "/W3SVC/1");
                _target = iis;
 
                _connection = new ConnectionOptions();
                _scope = new ManagementScope(@"\\" + iis + @"\root\MicrosoftIISV2", _connection);
                _scope.Connect();
            }
            catch
            {
                return false;
            }
 
            return IsConnected();
        }

        /// <summary>
        /// True only after Connect has filled all three fields and the scope reports that it is
        /// connected.
        /// </summary>
        public bool IsConnected()
        {
            if ( _target == null  || _connection == null || _scope == null) {
                return false;
            }
                      
            return _scope.IsConnected;
            
        }

        //
        // Check for existance of specifed WebSite by server ID.
        // If server exists, return true... else, return false...
        public bool IsWebSiteExists(string serverID)
        {

            // Site names in the IIsWebServer class take the form W3SVC/<id>, so ID 2 matches the
            // instance named W3SVC/2. A failed query, such as one made through an unconnected
            // scope, counts as the site not existing.
            try
            {
                string serverPath = "W3SVC/" + serverID;
                ObjectQuery q = new ObjectQuery("SELECT * FROM IIsWebServer");

                ManagementObjectSearcher s = new ManagementObjectSearcher(_scope, q);

                ManagementObjectCollection c = s.Get();
                foreach (ManagementObject m in c)
                {
                    if ((string)m.Properties["Name"].Value == serverPath)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }

        }

        // Return the next unused WebSite ID
        private int GetNextOpenID()
        {

            // Scans the children of the local web service and keeps the largest numeric name;
            // non-numeric children make int.Parse throw and are skipped. Example: children 1, 3
            // and a non-numeric entry give 3, so 4 is returned. With no numeric children the
            // result is 1.
            DirectoryEntry IIS = new DirectoryEntry("IIS://localhost/w3svc");

            int ServerID = 0;

            foreach (DirectoryEntry W in IIS.Children)
            {
                String Name = W.Name;
                try
                {
                    int IID = int.Parse(Name);
                    if (IID > ServerID)
                    {
                        ServerID = IID;
                    }
                }
                catch
                {
                }
            }
            // ServerID is now highest ID open it
            ServerID++;
            return ServerID;
        }

        // Get ID associated with Site
        private string GetSiteID(string WebSiteName)
        {
            // Walks the local web service children and returns the name of the first one for which
            // the comparison matches, or an empty string if none does.
            DirectoryEntry IIS = new DirectoryEntry("IIS://localhost/w3svc");

            String ServerID = "";

            foreach (DirectoryEntry W in IIS.Children)
            {
                
                if (WebSiteName == W.Properties["AppFriendlyName"].ToString())
                {
                    ServerID = W.Name;
                    break;
                }
            }
            return ServerID;

        }
        /// <summary>
        /// Creates a share through the WMI Win32_Share Create method and returns its ReturnValue,
        /// or 0 if anything throws. Instead of the default share permissions, the share gets an
        /// explicit security descriptor whose DACL holds a single ACE for the trustee built below.
        /// </summary>
        public UInt32 ShareDir(string Description, UInt32 MaximumAllowed, string Name, string Password, string Path)
        {
            try
            {
                ManagementBaseObject inParams = null;
 
                ManagementClass generator = new ManagementClass(null, "Win32_Share", null);
 
                inParams = generator.GetMethodParameters("Create");
                // 共享只给本机管理员组 BUILTIN\Administrators (S-1-5-32-544) 完全控制
                ManagementObject trustee = new ManagementClass(null, "Win32_Trustee", null).CreateInstance();
                trustee["SID"] = new byte[] { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 32, 2, 0, 0 };
                ManagementObject ace = new ManagementClass(null, "Win32_ACE", null).CreateInstance();
                ace["AccessMask"] = 2032127;
                ace["AceType"] = 0;
                ace["Trustee"] = trustee;
                ManagementObject access = new ManagementClass(null, "Win32_SecurityDescriptor", null).CreateInstance();
                access["ControlFlags"] = 4;
                access["DACL"] = new object[] { ace };
                inParams["Access"] = access;
                inParams["Description"] = Description;
                inParams["MaximumAllowed"] = MaximumAllowed;
                inParams["Name"] = Name;
                inParams["Password"] = Password;
                inParams["Path"] = Path;
                inParams["Type"] = 0;
 
                ManagementBaseObject outParams = generator.InvokeMethod("Create", inParams, null);
                return Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Deletes the named share by invoking Delete on the Win32_Share instance at that key path.
        /// Returns the WMI ReturnValue, or 0 when the call throws.
        /// </summary>
        public UInt32 DelShareName(string sharename)
        {
            try
            {
                ManagementObject environment = new ManagementObject("Win32_Share='" + sharename + "'");
                ManagementBaseObject outParams = environment.InvokeMethod("Delete", null, null);
                return Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
            }
            catch
            {
                return 0;
            }

        }
 
        /// <summary>
        /// Starts a process with redirected streams. With waitToExit it blocks until the process
        /// closes standard output and returns that output; otherwise it returns OK at once without
        /// waiting. Only ArgumentException is turned into an error message; other exceptions, such
        /// as a missing executable, reach the caller.
        /// </summary>
        private string runCmd(string exename,string arg,bool waitToExit)
        {
            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = exename;
                p.StartInfo.Arguments = arg;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = false;
    
                p.Start();
                if (waitToExit )
                {
                    return p.StandardOutput.ReadToEnd();
                }
    
                return "OK";
            }
            catch ( System.ArgumentException ex)
            {
                return "监控服务器安装失败，错误：" + ex.Message;
            }
        }

        //
        // Create a new WebSite and return success or error message...
        public String CreateWebSite(string serverID, string serverComment, string defaultVrootPath,string HostName,string IP,string Port)
        {          
            // Needs Connect to have succeeded, since every WMI object here is bound through
            // _scope, while the ADSI part addresses the server through the iis field. Returns the
            // ReturnValue of CreateNewSite, a fixed message when the ID is already taken, or an
            // exception message.
            string returnInfo = "";
            try
            {
                // Create a new WebSite... 
                ManagementObject oWebService = new ManagementObject(_scope, new ManagementPath("IIsWebService='W3SVC'"), null);

                // Check to ensure server doesn't already exist... 
                if (IsWebSiteExists(serverID) == true)
                {
                    return "Site Already Exists...";
                }

                // Execute method to create a new WebSite
                ManagementBaseObject iParams = oWebService.GetMethodParameters("CreateNewSite");

                // Add server bindings
                ManagementBaseObject[] newBindings = new ManagementBaseObject[1];
                // Install passes an empty host name and IP, so only the port distinguishes this
                // single binding.
                newBindings[0] =  CreateServerBinding(HostName, IP, Port);
                iParams["ServerComment"] = serverComment;
                iParams["ServerBindings"] = newBindings;
                iParams["PathOfRootVirtualDir"] = defaultVrootPath;
                iParams["ServerId"] = serverID;
                ManagementBaseObject oParams = null;
                
                // Create a new WebSite and store it's instance in oParams...
                 oParams = oWebService.InvokeMethod("CreateNewSite", iParams, null);

                // The root of the new site is turned into an application and given the same access
                // and default-document settings that CreateWebVDir uses; all changes are then
                // committed together.
                DirectoryEntry dirEnty = new DirectoryEntry("IIS://" + iis + "/W3SVC/" + serverID + "/Root");
                dirEnty.Invoke("AppCreate", false);
                dirEnty.Properties["DefaultDoc"][0] = "index.html,default.aspx";
                dirEnty.Properties["AppFriendlyName"][0] = "EaseOKRTXWeb";
                dirEnty.Properties["AccessRead"][0] = true;
                dirEnty.Properties["AccessExecute"][0] = false;
                dirEnty.Properties["AccessWrite"][0] = false;
                dirEnty.Properties["AccessScript"][0] = true;
                dirEnty.Properties["EnableDefaultDoc"][0] = true;
                dirEnty.Properties["EnableDirBrowsing"][0] = false;
                
                dirEnty.Properties["AuthFlags"][0] = 1;

                dirEnty.CommitChanges();

                // Start WebSite...
                string serverPath = "W3SVC/" + serverID;
                // The site is started through WMI only after the metabase changes are committed,
                // so it starts with its final settings.
                ManagementObject oServer = new ManagementObject(_scope, new ManagementPath("IIsWebServer='" + serverPath + "'"), null);
                oServer.InvokeMethod("Start", null);
                returnInfo = (String)oParams.Properties["ReturnValue"].Value;

               
                
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return returnInfo;
        }

        //Create Web Virtual Directory...
        public string CreateWebVDir(string VDirName, string Path, string serverName)
        {
            string returnStr = string.Empty;

            try
            {
                // The schema's Syntax for AppIsolated decides which form AppCreate is called with
                // below: BOOLEAN passes false, while anything else passes 1 and also turns on
                // parent paths. The directory is always created under site 1. An existing
                // directory of the same name is deleted first, and any delete errors are kept in
                // the returned text.
                DirectoryEntry entry = new DirectoryEntry("IIS://" + serverName+ "/Schema/AppIsolated");
                bool bDotNetFlag = false;
                if (entry.Properties["Syntax"].Value.ToString().ToUpper() == "BOOLEAN")
                {
                    bDotNetFlag = true;
                }
                
                entry.Dispose();

                // Create WebServices Instance
                DirectoryEntry webroot = new DirectoryEntry("IIS://" + serverName + "/W3SVC/1/Root");

                // 删除原来的虚拟目录
                foreach (DirectoryEntry VDir in webroot.Children)
                {
                    if (VDir.Name == VDirName)
                    {
                        try
                        {
                            webroot.Invoke("Delete", new string[] { VDir.SchemaClassName, VDirName });
                            webroot.CommitChanges();
                        }
                        catch (Exception ex)
                        { 
                            returnStr += ex.Message;
                        }
                    }
                }
 
                // Add Virtual Directory to root
                DirectoryEntry VDirEntry = webroot.Children.Add(VDirName, VirDirSchemaName);
  
 
                VDirEntry.Properties["AppFriendlyName"][0] = "EaseOKRTXWeb";
                VDirEntry.Properties["AccessRead"][0] = true;
                VDirEntry.Properties["AccessExecute"][0] = false;
                VDirEntry.Properties["AccessWrite"][0] = false;
                VDirEntry.Properties["AccessScript"][0] = true;
                VDirEntry.Properties["EnableDefaultDoc"][0] = true;
                VDirEntry.Properties["EnableDirBrowsing"][0] = false;
                // File names to use as default aspx, htm, html files, must be comma-separated 
                VDirEntry.Properties["DefaultDoc"][0] = "index.html,default.aspx";
                VDirEntry.Properties["AuthFlags"][0] = 1;
                // Set the root path of the appplication, use C: etc. for drive letters
                VDirEntry.Properties["Path"][0] = Path;
                
                if (!bDotNetFlag)
                {
                    VDirEntry.Properties["AspEnableParentPaths"][0] = true;
                }
                if (bDotNetFlag)
                {
                    VDirEntry.Invoke("AppCreate", false);
                }
                else
                {
                    VDirEntry.Invoke("AppCreate", 1);
                }

                // Commit the changes
                VDirEntry.CommitChanges();
                // Install treats an empty result as failure; if the outer block throws, the catch
                // returns whatever text was collected so far.
                returnStr = returnStr + "虚拟目录 "+ VDirName +" 创建成功!";
            }
            catch { }

            return returnStr;
        }

        /// <summary>
        /// Removes what Install created for the given site. For site ID 1 only the virtual
        /// directory named virtaldir is deleted from the root; for any other ID the whole site is
        /// removed. Results are text prefixed successful: or error:, and for site 1 an empty string
        /// means no child had that name.
        /// </summary>
        private string DelSite(string siteid, string servername, string virtaldir)
        {
            try
            {
                if (siteid == null || siteid.Equals(""))
                    return "error:该站点不存在. ";
                
                if (siteid == "1")
                {
                    DirectoryEntry dir_Root = new DirectoryEntry("IIS://" + servername + "/W3SVC/1/Root");
                    string returnStr = "";
                    foreach (DirectoryEntry VDir in dir_Root.Children)
                    {
                        if (VDir.Name == virtaldir)
                        {
                            try
                            {
                                dir_Root.Invoke("Delete", new string[] { VDir.SchemaClassName, virtaldir });
                                dir_Root.CommitChanges();
                                returnStr = "successful:虚拟目录删除成功!";
                            }
                            catch (Exception e)
                            { 
                                returnStr = "error:删除虚拟目录失败. " + e.Message;
                            }
                        }
                    }
                    return returnStr;
                }

                DirectoryEntry oWebService = new DirectoryEntry("IIS://" + servername + "/W3SVC");
                try
                {
 
                    // A missing ID makes Find throw, which is reported as the site not existing.
                    DirectoryEntry target = new DirectoryEntry();
                    oWebService.RefreshCache();                  
                    // 查找站点
                    target = oWebService.Children.Find(siteid,"IISWebServer");
                    // 删除站点
                    oWebService.Children.Remove(target);
                    oWebService.CommitChanges();
                    // 关闭连接
                    oWebService.Close();
                    return "successful:站点删除成功! ";
                }
                catch (System.Exception )
                {
                    return "error:该站点不存在. ";
                }
           }
            catch (System.Exception ex)
            {
                return "error:删除站点失败. " + ex.Message;
            }
        }

        //
        // Create ServerBinding and return ManagementObject representing it.
       public ManagementObject CreateServerBinding(string HostName, string IP, string Port)
        {

            // Builds a ServerBinding instance on the connected scope and saves it with Put.
            // Returns null on any failure, and CreateWebSite places that null in its bindings
            // array as it is.
            try
            {
                // Create a Server Binding
                ManagementClass oClass = new ManagementClass(_scope, new ManagementPath("ServerBinding"), null);

                // Get instance (return value)
                ManagementObject oserverBinding = oClass.CreateInstance();

                // Setup bindings
                oserverBinding.Properties["Hostname"].Value = HostName;
                oserverBinding.Properties["IP"].Value = IP;
                oserverBinding.Properties["Port"].Value = Port;

                // Save to IIS
                oserverBinding.Put();

                return oserverBinding;
            }
            catch {
                return null;
            }
        }
 
        /// <summary>
        /// Reads the IIS major version from the registry. A missing MajorVersion value defaults to
        /// 5, while a missing key or a non-numeric value returns 0; Install sends both 0 and 5 down
        /// the version 5 path.
        /// </summary>
        public int GetIISVersion()
        {
 
            int iVersion = 0;
            try
            {
                RegistryKey rsg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MICROSOFT\\INETMGR\\PARAMETERS", false);
                iVersion = Convert.ToInt32(rsg.GetValue("MajorVersion", "5").ToString());
                rsg.Close();
                return iVersion;
            }
            catch 
            {
            }
 
            return iVersion;
        }

        /// <summary>
        /// Runs the base installation first, then the custom steps, logging each with a timestamp
        /// to InstallLog.txt in the target folder. Required parameters are targetDir, iis, port,
        /// runsrv and run; a missing one other than targetDir throws inside the try and is logged
        /// as an install error. Order matters: the registry must be written before ExecuteNonQuery,
        /// because the database path is read back from it.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // The log is opened for appending with the raw parameter used as a prefix, so the
            // targetDir value is expected to end in a backslash. This runs outside the try, so a
            // failure here propagates to the installer.
            System.IO.StreamWriter LogFile = new StreamWriter(Context.Parameters["targetDir"].Trim() + "InstallLog.txt", true);
            try
            {
                iis = Context.Parameters["iis"].ToString();
                port = Context.Parameters["port"].ToString();
                LogFile.WriteLine("----ObnoTix RTX消息监控系统安装日志----");
                LogFile.WriteLine(System.DateTime.Now.ToString() + " 安装服务器：" + iis + "  端口号：" + port);
                LogFile.WriteLine(System.DateTime.Now.ToString() + " 安装路径：" + Context.Parameters["targetDir"].Trim());
                LogFile.Flush();
                // Context.Parameters ignores key case, so targetdir reads the same value as
                // targetDir. The trailing backslash is stripped so later paths can add their own;
                // for example, C:\App\ becomes C:\App.
                string targetDir = Context.Parameters["targetdir"];
             
                if (targetDir.EndsWith("\\"))
                {
                    targetDir = targetDir.Substring(0,targetDir.Length - 1);
                }

                string ws_ip = "";
                string vdir = "";
                string wsport = port;
                string siteID = "";
                string siteName = "";
                string results = "";
                string default_vrootPath = "";

                string servicename = "SZIMService";
               
                LogFile.WriteLine(System.DateTime.Now.ToString()+ " 设置目录共享...");
                LogFile.Flush();
                // Share results are not checked, so both shares are attempted regardless of the
                // outcome.
                this.ShareDir("", 10, "IMDB", "", targetDir + "\\IMDB");
                LogFile.WriteLine(System.DateTime.Now.ToString() + " 设置 IMDB 目录共享!");
                this.ShareDir("", 10, "IMTempData", "", targetDir + "\\IMWeb\\App_Data");
                LogFile.WriteLine(System.DateTime.Now.ToString() + " 设置 IMWeb\\App_Data 目录共享!");

                try
                {
                    try
                    {
                        // Creating the controller does not query the service, so sc delete runs
                        // here even when no such service exists, and its output is ignored.
                        ServiceController sc = new ServiceController(servicename);
                        if (sc != null)
                        {
                            sc.Dispose();
                            runCmd("sc", "delete " + servicename, true);
                            LogFile.WriteLine(System.DateTime.Now.ToString() + " 删除原来安装的监控服务");
                        }
                    }
                    catch { 
                    }
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 开始安装监控服务...");
                    // The service executable is registered by running InstallUtil from the ASP.NET
                    // folder and waiting for its output, which is then logged.
                    results = runCmd(this.getAspNetBinPath() + "\\InstallUtil.exe", "\"" + targetDir + "\\SZIMService.exe\"", true);
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 监控服务安装返回结果：" + results);
                }
                catch (Exception e)
                {
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " SZIMService服务安装出错：" + e.Message);
                    LogFile.Flush();
                }

                int iisVersion = GetIISVersion();
                LogFile.WriteLine(System.DateTime.Now.ToString() + " 系统安装的IIS版本=" + iisVersion.ToString());

                // IIS 5 or lower, or an unreadable version, adds a virtual directory to site 1 and
                // records site ID 1. Newer versions create a separate site with the next free ID
                // and leave vdir empty.
                if (iisVersion <= 5) // IIS 5.0... 
                {
                    vdir = "ObnoTix-RTX";
                    results = CreateWebVDir(vdir, targetDir + "\\IMWeb",iis);
                    if (results == string.Empty)
                    {
                        LogFile.WriteLine(System.DateTime.Now.ToString() + " 安装虚拟目录 " + vdir + " 失败！");
                    }
                    else
                    {
                        LogFile.WriteLine(System.DateTime.Now.ToString() + " 安装虚拟目录 " + vdir + " 成功！");
                    }
                    siteID = "1";
                    siteName = "默认网站";
                    LogFile.Flush();
                }
                else
                {
                    LogFile.WriteLine(System.DateTime.Now.ToString()+ " 检查IIS是否安装...");
                    // 如果是IIS 6.0 或更高...
                    if (!Connect())
                    {
                        LogFile.WriteLine(System.DateTime.Now.ToString() + " 安装终止！WEB服务器连接失败，请确认输入的安装服务器地址正确并已安装IIS服务！");
                        LogFile.Flush();
                        return;
                    }
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 已安装IIS，可以新建网站");
                    // The chosen ID is used both for the new site and in the registry, so
                    // Uninstall later deletes this same site.
                    siteID = GetNextOpenID().ToString();
                    siteName = "ObnoTix-RTX消息监控WEB服务";
                    results = CreateWebSite(siteID, siteName, targetDir + "\\IMWeb", ws_ip, "", wsport);
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 新建的站点ID=" + siteID);
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 新建的站点名称=" + siteName);
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " WEB服务安装返回结果：" + results);
                    LogFile.Flush();
                }

                WriteRegistryKey(targetDir, siteID, siteName, vdir);
                LogFile.WriteLine(System.DateTime.Now.ToString() + " 注册表写入完成!");

                //修改系统配置中的WEB服务器地址
                string webhost = "http://" + iis;
                if ( !port.Equals("80") ) webhost = webhost + ":" + port;                
                if ( iisVersion <= 5)  webhost = webhost +"/"+ vdir;

                // Single quotes are doubled for the SQL literal. A result of 0 is logged as
                // failure whether the update threw or matched no row.
                if ( ExecuteNonQuery("update sysOptions set paramValue='"+ webhost.Replace("'", "''") + "' where paramName='WebHost'") >0)
                {
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 保存服务器配置成功！");
                }
                else
                {
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 保存服务器配置失败！");
                    LogFile.Flush();
                }
                string runsrv = Context.Parameters["runsrv"].ToString();
                string run = Context.Parameters["run"].ToString();
                // When runsrv is 1, the service is started: StopPending is continued, Stopped is
                // started, and other states are left alone. It then waits up to 30 seconds for
                // Running; a timeout throws and is logged.
                if (runsrv == "1")
                {
                    LogFile.WriteLine(System.DateTime.Now.ToString() + " 正在启动监控服务...");
                    ServiceController service = new ServiceController(servicename);
                    try {
                        switch (service.Status)
                        {
                            case ServiceControllerStatus.StopPending:
                                service.Continue();
                                break;

                            case ServiceControllerStatus.Stopped:
                                service.Start();
                                break;
                        }

                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        ServiceControllerStatus status = service.Status;
                        if (status == ServiceControllerStatus.Running)
                        {
                            LogFile.WriteLine(System.DateTime.Now.ToString() + " 服务　" + service.DisplayName + "　启动成功！");
                        }

                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLine(System.DateTime.Now.ToString() + " 启动监控服务错误：" + ex.Message);
                        LogFile.Flush();
                    }
                }
                // When run is 1, the installed executable is launched without waiting. The log is
                // then opened in Notepad, also without waiting, before the file is flushed and
                // closed below.
                if (run == "1")
                {
                    runCmd(targetDir + "\\SZIMWatchApp.exe", "",false);
                }
 
                runCmd("notepad.exe", targetDir + "\\InstallLog.txt",false);
            }
            catch (Exception ex)
            {
                // Any uncaught exception skips all remaining steps, and the full exception is
                // logged with the time.
                LogFile.WriteLine("安装错误：" + ex.ToString() + " /r/n " + DateTime.Now.ToShortDateString() + DateTime.Now.ToLongTimeString());
            }

            LogFile.Flush();
            LogFile.Close();

        }

        /// <summary>
        /// Acts only when saved state exists and reads back the values WriteRegistryKey stored,
        /// using defaults for missing ones. Steps run in order: unregister the service with
        /// InstallUtil, remove the site or virtual directory through DelSite, delete the whole
        /// install folder, then run the base uninstall. Any exception skips the remaining steps,
        /// including base.Uninstall, and is swallowed.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            // Instructs the Installer to remove the files it created.
            if (savedState != null)
            {
                 try
                 {
                    string results = "";
                    RegistryKey my = Registry.LocalMachine;
                    RegistryKey rsg = my.OpenSubKey("SOFTWARE\\SZIMWatchApp", false);
                    string targetDir = rsg.GetValue("Path", "").ToString();
                    string siteID = rsg.GetValue("SiteID", "1").ToString();
                    string siteName = rsg.GetValue("SiteName","默认站点").ToString();
                    string vdir = rsg.GetValue("VirtalDir", "").ToString();
                    string serverName = rsg.GetValue("WebServer", "localhost").ToString();
                    rsg.Close();
 
                    try
                    {
                        // The controller is created without checking the service, so the
                        // InstallUtil uninstall is always attempted; anything thrown here is
                        // swallowed so that site removal still runs.
                        ServiceController sc = new ServiceController("SZIMService");
                        if (sc != null)
                        {
                            sc.Dispose();
                            results = this.runCmd(getAspNetBinPath() + "\\InstallUtil.exe", "\"" + targetDir  + "\\SZIMService.exe\" /uninstall", true);
                        }
                    }
                    catch { }
                    
                    results = DelSite(siteID, serverName, vdir);
                    // Deletes the install folder recursively, including the database file and the
                    // install log.
                    System.IO.Directory.Delete(targetDir, true);
                    base.Uninstall(savedState);

                }
                 catch
                 {
 
                 }
            }
        }
    }
}
