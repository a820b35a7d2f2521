/*
 * Registers the Windows Active Directory API as one shared IActiveDirectoryApi with Autofac, but
 * only on Windows.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        // On other platforms this method registers nothing.
        if (OperatingSystem.IsWindows())
        {
            builder
                .RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
        }

        return builder;
    }
}
