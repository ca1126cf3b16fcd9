/*
 * Wraps one post-uninstall step as a deferred action run through Execute with a service name; its
 * only factory removes all permissions from an account and ignores that name.
 */
using System;

namespace Fennetia.Container.Core.Services
{
    public class PostUninstallCommand
    {
        private readonly Action<string> _action;

        private PostUninstallCommand(Action<string> action)
        {
            _action = action;
        }

        public static PostUninstallCommand RemovePermissions(string username)
        {
            return new PostUninstallCommand(name =>
            {
                AdvApi.RemoveAllPermissions(username);
            });
        }

        public void Execute(string serviceName)
        {
            _action.Invoke(serviceName);
        }

    }
}
