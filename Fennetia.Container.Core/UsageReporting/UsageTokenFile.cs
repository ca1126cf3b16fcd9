/*
 * Reads a plain JSON usage token from a file each time UsageToken is read; it caches and writes
 * nothing. Malformed JSON is logged and rethrown as InvalidUsageTokenFileException. So is a parsed
 * token that lacks a required field.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using log4net;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.UsageReporting
{
  public class UsageTokenFile
  {
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static readonly Regex NameConvention = new Regex(@"usage.*\.token$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly string _path;
    private static readonly ILog Log = LogManager.GetLogger(typeof (UsageTokenFile));

    public string FileName => Path.GetFileName(_path);

    /// <summary>
    /// Protected so subclasses can supply the path, as the package-file adapter does.
    /// </summary>
    protected UsageTokenFile(string path)
    {
      _path = path;
    }

    public UsageToken UsageToken
    {
      get
      {
        try
        {
          var usageToken = JsonConvert.DeserializeObject<UsageToken>(File.ReadAllText(_path));
          // A null result covers an empty file or a literal "null", which Newtonsoft deserializes
          // to null.
          if (usageToken != null && usageToken.IsValid)
            return usageToken;
          throw new InvalidUsageTokenFileException("Usage token file is missing some required fields.");
        }
        catch (JsonReaderException exception)
        {
          Log.Error("Unable to load usage token. " + exception.Message);
          throw new InvalidUsageTokenFileException("Unable to load usage token", exception);
        }
      }
    }
    
    public static UsageTokenFile Load(string tokenFilePath)
    {
      return new UsageTokenFile(tokenFilePath);
    }
  }
}
