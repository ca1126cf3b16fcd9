/*
 * Adds a verify option to the command line that, when parsed, selects a connectivity check of the
 * licensing and usage-reporting endpoints. Register wires the option's callback to store Ping and
 * raise OnConfigured, and Execute later runs whatever was stored. Ping folds the TLS setup result
 * and four ping results into one ValidationResult. It then logs either one success line or each
 * error message.
 */
using System;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Licensing.Ping;
using Fclp;
using Fclp.Internals.Extensions;
using log4net;

namespace Fennetia.Package.Management.Ping
{
    public class VerificationWorkflow : ILicensingWorkflow
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(VerificationWorkflow));

        private readonly IVerificationRepository _licensingVerificationApi;
        private readonly IVerificationRepository _usageReportingVerificationApi;

        private ExecuteMethod _executeMethod;
        private delegate void ExecuteMethod();

        /// <summary>
        /// Starts with an empty handler, so raising the event works even with no subscribers.
        /// </summary>
        public event EventHandler<EventArgs> OnConfigured = delegate { };

        public VerificationWorkflow(IVerificationRepository licensingPingApi, IVerificationRepository usageReportingPingApi)
        {
            _licensingVerificationApi = licensingPingApi;
            _usageReportingVerificationApi = usageReportingPingApi;
        }

        public void Register(IFluentCommandLineParser commandLineParser)
        {
            commandLineParser
               .Setup<bool>('v', "verify")
               .Callback(a =>
                {
                    // The parsed bool is not read; Ping is selected whenever the parser runs this
                    // callback.
                    _executeMethod = Ping;
                    OnConfigured?.Invoke(this, EventArgs.Empty);
                }).WithDescription(" - Will validate access to all required licensing endpoints.");
        }

        public void Execute()
        {
            // Does nothing unless the verify option was parsed first.
            _executeMethod?.Invoke();
        }

        private void Ping()
        {
            Log.Info("Verifying connection to licensing servers.");

            var result = ValidationResult.Success;
            // Each step runs unconditionally, so a failure in the TLS setup or at one endpoint
            // does not stop the other endpoints from being tried.
            result = result.Add(Tls.SetVersionToLatest());
            result = result.Add(_licensingVerificationApi.Get());
            result = result.Add(_licensingVerificationApi.Post());
            result = result.Add(_usageReportingVerificationApi.Get());
            result = result.Add(_usageReportingVerificationApi.Post());

            if (result.IsValid)
            {
                Log.Info("Licensing connection was successfully verified.");
            }
            else
            {
                result.ValidationMessages.ForEach(Log.Error);
            }
        }
    }
}
