/*
 * Wraps one post-install service setting as a deferred action that is built by a static factory
 * and run later through Execute, with the service name and a variable expander. Each factory
 * captures its arguments in a closure. Most closures pass them, with the service name, to ScExe,
 * which runs sc.exe. UserPermissions ignores the name and grants privileges to an account through
 * AdvApi. Only RecoveryActions uses the expander.
 */
using System;
using System.Collections.Generic;
using Fennetia.Container.Core.ContainerVariables;

namespace Fennetia.Container.Core.Services
{
    public class PostInstallCommand
    {
        /// <summary>
        /// The closure built by a factory; it receives the service name and expander given to
        /// Execute.
        /// </summary>
        private readonly Action<string, IVariableExpander> _action;

        /// <summary>
        /// Private, so instances come only from the factory methods.
        /// </summary>
        private PostInstallCommand(Action<string, IVariableExpander> action)
        {
            _action = action;
        }

        public static PostInstallCommand RecoveryActions(IEnumerable<Tuple<string, int>> actions, int reset, string failureCommand, string rebootMessage)
        {
            return new PostInstallCommand((name, expander) =>
            {
                // The failure command is expanded here, at Execute time, against whatever expander
                // the caller passes then, not when the command object is built.
                ScExe.RecoveryActions(name, actions, reset, expander.Expand(failureCommand), rebootMessage);
            });
        }

        public static PostInstallCommand Description(string description)
        {
            return new PostInstallCommand((name, expander) =>
            {
                ScExe.Description(name, description);
            });
        }

        public static PostInstallCommand RequiredPrivileges(string[] requiredPrivileges)
        {
            return new PostInstallCommand((name, expander) =>
            {
                ScExe.RequiredPrivileges(name, requiredPrivileges);
            });
        }

        public static PostInstallCommand UserPermissions(string username, string[] requiredPrivileges)
        {
            return new PostInstallCommand((name, expander) =>
            {
                // The service name is not used; the privileges are granted to the account itself.
                AdvApi.AddPermissions(username, requiredPrivileges);
            });
        }

        public static PostInstallCommand ServiceIsolation(string type)
        {
            return new PostInstallCommand((name, expander) =>
            {
                ScExe.ServiceIsolation(name, type);
            });
        }

        public void Execute(string serviceName, IVariableExpander expander)
        {
            _action.Invoke(serviceName, expander);
        }
    }
}
