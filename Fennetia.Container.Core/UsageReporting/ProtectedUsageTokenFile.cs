/*
 * Stores a UsageToken as JSON encrypted in a file with Windows DPAPI (ProtectedData), using a
 * fixed entropy string and a protection scope taken from the deployment scope. Create changes the
 * path's extension to .stoken and writes the file right away through the private setter. Load only
 * records the path and scope. Every read of UsageToken reads and decrypts the file again. Data
 * protected under CurrentUser decrypts only for that same user account.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.UsageReporting
{
  public class ProtectedUsageTokenFile
  {
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static readonly Regex NameConvention = new Regex(@"usage.*\.stoken$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly string _path;
    private readonly DeploymentScope _scope;
    /// <summary>
    /// Decryption needs the same entropy bytes, so changing this value makes existing files
    /// unreadable.
    /// </summary>
    private const string Entropy = "ENTROPY_PLACEHOLDER";

    private ProtectedUsageTokenFile(string path, DeploymentScope scope)
    {
      _path = path;
      _scope = scope;
    }

    public UsageToken UsageToken
    {
      // Throws if the file is missing, or CryptographicException if it was protected under another
      // scope, user or entropy.
      get { return JsonConvert.DeserializeObject<UsageToken>(Unprotect()); }
      private set { Protect(JsonConvert.SerializeObject(value)); }
    }

    internal static ProtectedUsageTokenFile Load(string path, DeploymentScope deploymentScope)
    {
      return new ProtectedUsageTokenFile(path, deploymentScope);
    }

    public static ProtectedUsageTokenFile Create(string path, UsageToken usageToken,
                                                 DeploymentScope deploymentScope)
    {
      var extension = Path.GetExtension(path);
      path = path?.Substring(0, path.Length - extension.Length) + ".stoken";
      return new ProtectedUsageTokenFile(path, deploymentScope) { UsageToken = usageToken };
    }

    private string Unprotect()
    {
      return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path), ToByteArray(Entropy),
                                                             DataProtectionScope(_scope)));
    }

    private void Protect(string tokenString)
    {
      File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(tokenString), ToByteArray(Entropy),
                                                      DataProtectionScope(_scope)));
    }

    private static byte[] ToByteArray(string content)
    {
      return Encoding.UTF8.GetBytes(content);
    }

    private static DataProtectionScope DataProtectionScope(DeploymentScope scope)
    {
      // Only User maps to CurrentUser. Any other scope maps to LocalMachine, which any account on
      // that machine can decrypt.
      if (scope.Equals(DeploymentScope.User))
        return System.Security.Cryptography.DataProtectionScope.CurrentUser;

      return System.Security.Cryptography.DataProtectionScope.LocalMachine;
    }
  }
}
