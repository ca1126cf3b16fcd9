/*
 * Safe handle whose release passes the raw handle to AppHelp.SdbCloseDatabase; a handle value of
 * -1 counts as invalid.
 */
using JetBrains.Annotations;
using Microsoft.Win32.SafeHandles;

namespace Fennetia.Container.Core.Shims
{
  [UsedImplicitly]
  internal class Pdb : SafeHandleMinusOneIsInvalid
  {
    /// <summary>
    /// ownsHandle is true, so ReleaseHandle runs when the handle is disposed or finalized.
    /// </summary>
    private Pdb() : base(true)
    {}

    protected override bool ReleaseHandle()
    {
      AppHelp.SdbCloseDatabase(handle);
      return true;
    }
  }
}
