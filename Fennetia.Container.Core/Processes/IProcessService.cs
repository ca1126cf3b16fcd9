/*
 * Lists running processes for a directory and defines ProcessException, which keeps a message and
 * the underlying cause.
 */
using System;
using System.Collections.Generic;

namespace Fennetia.Container.Core.Processes
{
    public interface IProcessService
    {
        IEnumerable<RunningProcess> GetInDirectory(string directory);
    }

    [Serializable]
    public class ProcessException : Exception
    {
        public ProcessException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
