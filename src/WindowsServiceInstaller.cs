/*
 * Registers the service with Windows when the assembly is installed through the .NET installer
 * tooling, adding one process installer and one service installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TimeSync
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new
            ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            // 设置服务运行的账户
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;

            // 设置服务的描述、名字和启动类型
            // 名字必须与WindowsService类中的ServiceName一致
            serviceInstaller.DisplayName = @"TimeSync Services";
            serviceInstaller.Description = @"网络校时大师服务程序";
            // Automatic start runs the service at boot under LocalSystem, a built-in account that
            // needs no user name or password.
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = @"TimeSync Services"; // 服务名称

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
