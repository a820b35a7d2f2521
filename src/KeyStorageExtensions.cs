using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Replace the normal DataProtection implementation with a null encryptor (on non-Windows systems only)
/// </summary>
internal static class KeyStorageExtensions
{
  /// <summary>
  /// Replace the normal DataProtection implementation with a null encryptor (on non-Windows systems only)
  /// </summary>
  public static void ConfigureKeyStorage(this IServiceCollection services, IContainer container)
  {
    // Windows hosts keep the default key storage and encryption.
    if (OperatingSystem.IsWindows())
    {
      return;
    }

    services.AddDataProtection().AddKeyManagementOptions(keyManagementOptions =>
    {
      // Keys are written to the repository as unencrypted XML.
      keyManagementOptions.XmlEncryptor = new NullXmlEncryptor();
      // Resolved when the options are first built, not here, so the container must supply
      // XmlKeyRepository by then.
      keyManagementOptions.XmlRepository = container.Resolve<XmlKeyRepository>();
    });
  }
}
