/*
 * Serializes runs of one package across processes and sessions with a named system mutex.
 * BeginGuard and EndGuard return steps that acquire and release it. The mutex is held in a static
 * field, so Begin has to run before End. Both must run on the same thread, because a mutex belongs
 * to the thread that waited on it.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using log4net;

namespace Fennetia.Container.Core.Steps.Run
{
  public class GuardStep
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(GuardStep));
    private static Mutex _mutex;
    private readonly Action<string> _action;
    private readonly string _packageId;

    public static GuardStep BeginGuard(string packageId)
    {
      return new GuardStep(BeginStep, packageId);
    }

    public static GuardStep EndGuard(string packageId)
    {
      return new GuardStep(EndStep, packageId);
    }

    private GuardStep(Action<string> action, string packageId)
    {
      _action = action;
      _packageId = packageId;
    }

    public void Execute()
    {
      _action.Invoke(_packageId);
    }

    private static void BeginStep(string packageId)
    {
      Log.Debug("Waiting on run guard");

      var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
      // The Global\ prefix makes the name shared across sessions; package "abc" uses
      // "Global\Fennetia.Container.Run.abc".
      var mutexGuardName = "Global\\Fennetia.Container.Run." + packageId;
      // Full control for the Everyone SID lets processes under other accounts open and wait on the
      // same mutex.
      var allowEveryoneRule = new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow);
      var securitySettings = new MutexSecurity();
      securitySettings.AddAccessRule(allowEveryoneRule);

      bool createdNew;
      _mutex = new Mutex(false, mutexGuardName, out createdNew, securitySettings);
      // Blocks with no timeout until the other holder releases. It throws AbandonedMutexException
      // if a holder exited without releasing.
      _mutex.WaitOne();

      Log.Debug("Acquired run guard");
    }

    private static void EndStep(string packageId)
    {
      // Returns without effect if Begin never ran or End already ran.
      if (_mutex == null)
        return;

      Log.Debug("Exiting Guard");
      // ReleaseMutex throws if the calling thread does not own the mutex.
      _mutex.ReleaseMutex();
      _mutex.Dispose();
      _mutex = null;
    }
  }
}
