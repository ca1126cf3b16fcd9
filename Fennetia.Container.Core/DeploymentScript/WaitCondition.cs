using System.Diagnostics;

namespace Fennetia.Container.Core.DeploymentScript
{
    /// <summary>
    /// How long a started program is waited for: 0 does not wait, -1 waits until it exits.
    /// </summary>
    public class WaitCondition
    {
        public static readonly WaitCondition None = new WaitCondition(0);

        private readonly int _timeoutMilliseconds;

        public WaitCondition(int timeoutMilliseconds)
        {
            _timeoutMilliseconds = timeoutMilliseconds;
        }

        public void Wait(Process process)
        {
            if (_timeoutMilliseconds != 0 && !process.WaitForExit(_timeoutMilliseconds))
            {
                throw new RunProgramTimeoutException($"'{process.StartInfo.FileName}' did not exit within {_timeoutMilliseconds} ms.");
            }
        }
    }
}
