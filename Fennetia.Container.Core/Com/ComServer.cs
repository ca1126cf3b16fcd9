/*
 * Represents one out-of-process COM server, identified by its command line and bitness, with the
 * class and AppId registrations it serves. Instances are immutable: each Add returns a new server
 * whose sequences are the old ones concatenated with the new, so callers must keep the returned
 * value. Conflicts compares two servers, and Register virtualizes the command line, CLSIDs and
 * AppIds with the package id and writes every registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;

namespace Fennetia.Container.Core.Com
{
    internal class ComServer
    {
        private readonly IEnumerable<AppRegistration> _appRegistrations = Enumerable.Empty<AppRegistration>();
        private readonly IEnumerable<ClassRegistration> _classRegistrations = Enumerable.Empty<ClassRegistration>();
        private readonly CommandLine _commandLine;
        private readonly bool _is32Bit;

        internal ComServer(string commandLine, bool is32Bit)
            : this(new CommandLine(commandLine), is32Bit)
        {
        }

        /// <summary>
        /// Every constructor chains here, so a command line without an executable throws
        /// ArgumentException before any registrations are stored.
        /// </summary>
        internal ComServer(CommandLine commandLine, bool is32Bit)
        {
            if (!commandLine.HasExecutable)
            {
                throw new ArgumentException($"{commandLine} must be an executable");
            }
            _commandLine = commandLine;
            _is32Bit = is32Bit;
        }

        private ComServer(CommandLine commandLine, bool is32Bit, IEnumerable<ClassRegistration> classRegistrations) :
           this(commandLine, is32Bit)
        {
            _classRegistrations = classRegistrations;
        }

        private ComServer(CommandLine commandLine, bool is32Bit, IEnumerable<ClassRegistration> classRegistrations,
           IEnumerable<AppRegistration> appRegistrations) :
              this(commandLine, is32Bit, classRegistrations)
        {
            _appRegistrations = appRegistrations;
        }

        internal ComServer Add(IEnumerable<ClassRegistration> crs)
        {
            crs = crs.ToList();
            // A 32-bit server on a 64-bit OS gets every class converted with ToWow, so all its
            // classes go into the Wow view.
            if (_is32Bit && Environment.Is64BitOperatingSystem)
            {
                // we add the Wow equivalent so that we always have both wow and non wow registrations
                return new ComServer(_commandLine, _is32Bit,
                    _classRegistrations.Concat(crs.Select(c => c.ToWow())));
            }
            var wowRegistrations = crs.Where(c => c.IsWow).ToList();
            // A 64-bit server refuses Wow classes and lists them in the exception; a 32-bit server
            // on a 32-bit OS takes the classes as given.
            if (Is64Bit)
            {
                if (wowRegistrations.Any(c => c.IsWow))
                {
                    throw new ArgumentException(
                      $"Cannot add Wow Com objects to 64bit COM server {_commandLine}:{Environment.NewLine}{string.Join(Environment.NewLine, wowRegistrations)}");
                }
            }
            return new ComServer(_commandLine, _is32Bit, _classRegistrations.Concat(crs));
        }

        internal ComServer Add(IEnumerable<AppRegistration> ars)
        {
            ars = ars.ToList();
            return new ComServer(_commandLine, _is32Bit, _classRegistrations, _appRegistrations.Concat(ars));
        }

        public override string ToString()
        {
            return $"ComServer: {_commandLine}";
        }

        public bool Has(CommandLine commandLine)
        {
            return _commandLine.Equals(commandLine);
        }

        private bool Is64Bit => false == _is32Bit;

        /// <summary>
        ///   This method needs to take account of a non wow and wow com object with the same clsid
        /// </summary>
        public bool Conflicts(ComServer other)
        {
            // Servers with the same command line never conflict; otherwise they conflict only when
            // they have the same bitness and share a CLSID, so a 32-bit and a 64-bit server may
            // expose the same CLSID.
            if (_commandLine.Equals(other._commandLine))
            {
                return false; // not a conflict it's the same object
            }
            if (_is32Bit == other._is32Bit && Clsids.Intersect(other.Clsids).Any())
            {
                return true;
            }
            return false;
        }

        private IEnumerable<Guid> Clsids => _classRegistrations.Select(r => r.Clsid);

        public void Register(DeploymentScope scope, string packageId, IVariableExpander expander, string aavDir)
        {
            var virtualCommandLine = _commandLine.Virtualize(expander, aavDir);
            // Each class registration is cleaned, its CLSID and AppId are virtualized with the
            // package id, and its server value is pointed at the virtualized command line before
            // it is written; app registrations are written after all classes.
            foreach (var cr in _classRegistrations.Select(r => r.RemoveInvalidValues().VirtualizeClsid(packageId)
                         .VirtualizeAppId(packageId).UpdateServerValue(virtualCommandLine)))
            {
                cr.Register(scope, expander);
            }
            foreach (var ar in _appRegistrations.Select(ar => ar.RemoveInvalidValues(scope).Virtualize(packageId)))
            {
                ar.Register(scope, expander);
            }
        }

        public bool References(AppRegistration appRegistration)
        {
            // True when any class of this server names the given AppId.
            return _classRegistrations.Select(cr => cr.AppId).Contains(appRegistration.AppId);
        }
    }
}
