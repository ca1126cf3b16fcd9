/*
 * Drives one deployment run for a target through a fixed sequence of events and validation steps.
 * Run raises OnStarted and OnValidationStarted and runs every added validation step against the
 * target's scope. It then raises OnValidationFinished, OnExecuteStarted, OnExecuteFinished and
 * OnFinished; any exception raises OnFailed and is rethrown. Two swappable delegates decide how
 * handlers are called and what a failed validation does. IgnoreErrors replaces both, so it has to
 * be called before Run to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Steps.Validation;

namespace Fennetia.Container.Core
{
    public class Workflow : ISubscribableWorkflow
    {
        public delegate void InvokeStrategy(Delegate handler, EventArgs args);

        public delegate void ValidationFailedAction(ValidationResult r, int errorCode);

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("Workflow");
        private readonly IDeploymentTarget _deploymentTarget;
        private readonly List<IValidationStep> _validationSteps = new List<IValidationStep>();
        private InvokeStrategy _executeStrategy;
        private ValidationFailedAction _validationFailedAction;

        public Workflow(IDeploymentTarget deploymentTarget)
        {
            _deploymentTarget = deploymentTarget;
            // DynamicInvoke passes the workflow as sender and wraps any handler exception in
            // TargetInvocationException, which is what Run's catch block and OnFailed receive.
            _executeStrategy = (handler, args) => { handler.DynamicInvoke(this, args); };
            // By default a failed validation sets the process exit code and throws, which ends the
            // run through OnFailed.
            _validationFailedAction = (validationResult, errorCode) =>
            {
                Environment.ExitCode = errorCode;
                Log.Info($"Error Code: {errorCode}");
                throw new DeploymentValidationException(string.Join(Environment.NewLine, validationResult.ValidationMessages), errorCode);
            };
        }

        public event EventHandler<WorkflowFailedEventArgs> OnFailed;

        public event EventHandler OnStarted;

        public event EventHandler OnFinished;

        public event EventHandler<ValidationEventArgs> OnValidationStarted;

        public event EventHandler<ValidationEventArgs> OnValidationFinished;

        public event EventHandler<DeploymentEventArgs> OnExecuteStarted;

        public event EventHandler<DeploymentEventArgs> OnExecuteFinished;

        public void IgnoreErrors()
        {
            Log.Info("Ignore errors enabled for workflow");
            // Each handler's exception is logged and swallowed, so the remaining handlers and
            // events still run. The replaced validation action does nothing, so a failed
            // validation no longer stops the run.
            _executeStrategy = (handler, args) =>
            {
                try
                {
                    handler.DynamicInvoke(this, args);
                }
                catch (Exception ex)
                {
                    Log.Debug($"Ignoring error in the handler {handler.Method.DeclaringType}.{handler.Method.Name}", ex);
                }
            };
            _validationFailedAction = (validationResult, errorCode) => { };
        }

        public void Run()
        {
            try
            {
                Log.Debug("Invoking OnStarted");
                // Each event's invocation list is taken at the moment the event is raised, so
                // handlers subscribed during the run take part in later events.
                InvokeEvent(OnStarted?.GetInvocationList(), EventArgs.Empty);

                var validationEventArgs = new ValidationEventArgs(_deploymentTarget);

                Log.Debug("Invoking OnValidationStarted");
                InvokeEvent(OnValidationStarted?.GetInvocationList(), validationEventArgs);

                // The fold starts from the Result of the ValidationEventArgs that the
                // OnValidationStarted handlers received. Every step runs in the order it was
                // added, and each is given the target's DeployScope.
                var validationResult = _validationSteps.Aggregate(
                    validationEventArgs.Result,
                    (result, step) => result.Add(step.Execute(_deploymentTarget.DeployScope)));

                if (!validationResult.IsValid)
                {
                    Log.Debug("Validation Failed");

                    // The first recorded error code is reported, or -1 when no code was recorded.
                    var errorCode = validationResult.ErrorCodes.Any()
                        ? validationResult.ErrorCodes.First()
                        : -1;

                    _validationFailedAction(validationResult, errorCode);
                }

                Log.Debug("Invoking OnValidationFinished");
                InvokeEvent(OnValidationFinished?.GetInvocationList(), validationEventArgs);

                Log.Debug("Invoking OnExecuteStarted");
                // The two execute events get separate DeploymentEventArgs instances, so anything
                // set on one is not seen by the other.
                InvokeEvent(OnExecuteStarted?.GetInvocationList(), new DeploymentEventArgs(_deploymentTarget));

                Log.Debug("Invoking OnExecuteFinished");
                InvokeEvent(OnExecuteFinished?.GetInvocationList(), new DeploymentEventArgs(_deploymentTarget));

                Log.Debug("Invoking OnFinished");
                InvokeEvent(OnFinished?.GetInvocationList(), EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // OnFailed handlers run through the same strategy. In the default mode, an
                // exception from one of them leaves this catch block in place of the original
                // exception.
                Log.Debug("Invoking OnFailed");
                InvokeEvent(OnFailed?.GetInvocationList(), new WorkflowFailedEventArgs(ex));
                throw;
            }
        }

        /// <summary>
        /// A null list means there are no subscribers, so nothing is logged or called. Otherwise
        /// the handler names are logged and each handler is called in subscription order.
        /// </summary>
        private void InvokeEvent<T>(Delegate[] invocationList, T args) where T : EventArgs
        {
            if (invocationList == null)
            {
                return;
            }

            Log.Debug("Subscribed Handlers:" + Environment.NewLine +
                      string.Join(Environment.NewLine, invocationList.Select(i => $"{i.Method.DeclaringType}.{i.Method.Name}")));

            foreach (var invoker in invocationList)
            {
                _executeStrategy(invoker, args);
            }
        }

        public void AddValidationStep(IValidationStep validationStep)
        {
            // Steps run in the order they are added.
            _validationSteps.Add(validationStep);
        }
    }
}
