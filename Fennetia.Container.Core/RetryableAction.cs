/*
 * Runs a function until it succeeds or a set number of attempts has failed, sleeping longer after
 * each failure. After the last failed attempt, it throws an exception built from the last error.
 */
using System;
using System.Threading;

namespace Fennetia.Container.Core
{
    public class RetryableAction
    {
        private readonly Func<Exception, Exception> _exceptionToThrow;
        private readonly int _maximumRetry;
        private readonly TimeSpan _retryPeriod;

        public RetryableAction(int maximumRetry
            , TimeSpan retryPeriod
            , Func<Exception, Exception> exceptionToThrow)
        {
            _maximumRetry = maximumRetry;
            _exceptionToThrow = exceptionToThrow;
            _retryPeriod = retryPeriod;
        }

        public T Execute<T>(Func<T> func)
        {
            // Start with 1 since retry is performed on exception
            var retryCount = 1;
            while (true)
            {
                try
                {
                    return func();
                }
                catch (Exception e)
                {
                    // maximumRetry counts total attempts. With 3 attempts and a 100 ms period, the
                    // calls are spaced 200 ms and then 300 ms apart, and the third failure is
                    // passed to the exception factory. With 1, the first failure is thrown at
                    // once.
                    if (retryCount == _maximumRetry)
                    {
                        throw _exceptionToThrow(e);
                    }

                    retryCount++;

                    Thread.Sleep(Convert.ToInt32(_retryPeriod.TotalMilliseconds) * retryCount);
                }
            }
        }

        public void Execute(Action action)
        {
            // The action is wrapped in a function that returns true, so both overloads share one
            // retry loop.
            Execute(() =>
            {
                action();
                return true;
            });
        }
    }
}
