// InstallUtil's part for the ObnoTix RTX installer:
//   Setup.exe [/u] /targetDir=<folder>\ /iis=<server> /port=<n> /runsrv=0|1 /run=0|1
// hands the parameters to an ObnoTixInstaller in its InstallContext, then calls Install and Commit
// (Rollback when Install fails), or Uninstall.
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using ElvaBex;

namespace Setup
{
    class Program
    {
        static void Main(string[] args)
        {
            InstallContext context = new InstallContext();
            // Only name=value arguments become parameters. Each is split at its first '=', so a
            // value may itself contain '='. Leading '/' or '-' characters are stripped from the
            // name.
            foreach (string arg in args.Where(a => a.Contains("=")))
            {
                int eq = arg.IndexOf('=');
                context.Parameters[arg.Substring(0, eq).TrimStart('/', '-')] = arg.Substring(eq + 1);
            }
            ObnoTixInstaller installer = new ObnoTixInstaller { Context = context };
            IDictionary state = new Hashtable();
            // Only the exact argument /u selects uninstall.
            if (args.Contains("/u"))
            {
                installer.Uninstall(state);
            }
            else
            {
                try
                {
                    installer.Install(state);
                }
                catch
                {
                    installer.Rollback(state);
                    throw;
                }
                installer.Commit(state);
            }
        }
    }
}
