using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // sem argumento: a pasta de instalação por usuário
        string installDir = args.Length > 0 ? args[0] : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", BuildInfo.PackageName);
        // cópia no temp (SelneTia-Desinstalar-*.exe): remove a si mesma ao sair
        bool selfDelete = Path.GetFileName(Assembly.GetEntryAssembly().Location)
            .StartsWith("SelneTia-Desinstalar-", StringComparison.OrdinalIgnoreCase);
        Application.EnableVisualStyles();
        Application.Run(new UninstallerForm(installDir, selfDelete));
    }
}
