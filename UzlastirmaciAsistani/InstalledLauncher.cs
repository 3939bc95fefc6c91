/*
 * Prepares a per-user data folder from the install directory, then runs the program in a new
 * application domain based in that folder. A runner is loaded from the install directory's
 * deployment library and given the install path. Any failure shows an error dialog and sets exit
 * code 1, and the domain is unloaded either way.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DalvaTro.Deployment;

internal static class InstalledLauncher
{
    [STAThread]
    private static void Main()
    {
        AppDomain domain = null;
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string storeRoot = UserData.DefaultRoot;
            UserData.Prepare(root, storeRoot);
            AppDomainSetup setup = new AppDomainSetup();
            // TrimEnd strips every trailing separator before one is appended, so "C:\data\\" and
            // "C:\data" both become "C:\data\".
            setup.ApplicationBase = storeRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The configuration file comes from the install directory, not the data folder.
            setup.ConfigurationFile = Path.Combine(root, "UzlastirmaciAsistani.exe.config");
            domain = AppDomain.CreateDomain("MellavexUserWorkspace", null, setup);
            ProfileRunner runner = (ProfileRunner)domain.CreateInstanceFromAndUnwrap(
                Path.Combine(root, "Mellavex.Deployment.dll"),
                typeof(ProfileRunner).FullName);
            runner.Run(root);
        }
        catch (Exception error)
        {
            // GetBaseException reports the innermost exception's message.
            MessageBox.Show("Program başlatılamadı.\n\n" + error.GetBaseException().Message + "\n\nKayıtlarınız otomatik olarak silinmedi. Kurulumu onarın veya destek isteyin.", "Uzlaştırmacı Asistanı — Mellavex Yazılım", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
        finally
        {
            // The domain stays null when setup fails before it is created, so nothing is unloaded
            // then.
            if (domain != null) AppDomain.Unload(domain);
        }
    }
}
