/*
 * Lists the layer names in the system compatibility database through apphelp.dll. The constructor
 * opens the database and throws IOException if the returned handle is invalid. ShimsAvailable then
 * walks from the root to the database tag and reads the name of each layer beneath it. The handle
 * is held until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Fennetia.Container.Core.Shims
{
  /// <summary>
  /// The system's application compatibility database, %windir%\AppPatch\sysmain.sdb. The shims a
  /// program may ask for are the names of its layers.
  /// </summary>
  public class ShimDatabase : IDisposable
  {
    private readonly Pdb _database;

    public ShimDatabase()
    {
      var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "AppPatch", "sysmain.sdb");
      _database = AppHelp.SdbOpenDatabase(path, AppHelp.DosPath);
      if (_database.IsInvalid)
      {
        throw new IOException("Unable to open the shims' database " + path);
      }
    }

    public IEnumerable<string> ShimsAvailable()
    {
      var shims = new List<string>();
      // The layer search below is scoped to this database tag.
      var database = AppHelp.SdbFindFirstTag(_database, AppHelp.TagIdRoot, AppHelp.TagDatabase);
      // SdbFindNextTag continues after the previous layer under the same parent, and the walk ends
      // when it returns TagIdNull.
      for (var layer = AppHelp.SdbFindFirstTag(_database, database, AppHelp.TagLayer);
           layer != AppHelp.TagIdNull;
           layer = AppHelp.SdbFindNextTag(_database, database, layer))
      {
        var name = AppHelp.SdbFindFirstTag(_database, layer, AppHelp.TagName);
        // A layer without a name tag is skipped, so the list can be shorter than the number of
        // layers.
        if (name != AppHelp.TagIdNull)
        {
          // The name is read as a UTF-16 string while the database handle is still open.
          shims.Add(Marshal.PtrToStringUni(AppHelp.SdbGetStringTagPtr(_database, name)));
        }
      }

      return shims;
    }

    public void Dispose()
    {
      _database.Dispose();
    }
  }

  /// <summary>
  /// The apphelp.dll functions that read a shim database.
  /// </summary>
  internal static class AppHelp
  {
    public const int DosPath = 0;
    public const uint TagIdRoot = 0;
    public const uint TagIdNull = 0;
    public const ushort TagDatabase = 0x7001;
    public const ushort TagLayer = 0x700B;
    public const ushort TagName = 0x6001;

    [DllImport("apphelp.dll", CharSet = CharSet.Unicode)]
    public static extern Pdb SdbOpenDatabase(string path, int pathType);

    [DllImport("apphelp.dll")]
    public static extern void SdbCloseDatabase(IntPtr database);

    [DllImport("apphelp.dll")]
    public static extern uint SdbFindFirstTag(Pdb database, uint parent, ushort tag);

    [DllImport("apphelp.dll")]
    public static extern uint SdbFindNextTag(Pdb database, uint parent, uint previous);

    [DllImport("apphelp.dll")]
    public static extern IntPtr SdbGetStringTagPtr(Pdb database, uint tag);
  }
}
