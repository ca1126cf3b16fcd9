/*
 * Checks a requested compatibility shim name against the shim names found on the machine and, if
 * it matches, adds it to the process's __COMPAT_LAYER environment variable. Both IsValid and Apply
 * run the lookup in ShimOnMachine, which stores any match in _shimOnMachine; Apply then appends
 * that stored value. When the machine list is empty, the requested name is accepted unchecked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace Fennetia.Container.Core.Shims
{
  public class Shim
  {
    private readonly string _shim;
    private string _shimOnMachine;
    private readonly IEnumerable<string> _shimsOnMachine;

    private const string CompatLayer = "__COMPAT_LAYER";

    private readonly ILog _log = LogManager.GetLogger(typeof (Shim));

    public Shim(string shim, IEnumerable<string> shimsOnMachine)
    {
      _shim = string.IsNullOrWhiteSpace(shim) ? string.Empty : shim.Trim();
      _shimsOnMachine = shimsOnMachine ?? new List<string>();
    }

    private string ShimOnMachine()
    {
      // With nothing to check against, the requested name is used as is.
      if (!_shimsOnMachine.Any() && !string.IsNullOrWhiteSpace(_shim))
        return _shimOnMachine = _shim;

      if (string.IsNullOrWhiteSpace(_shim))
        return string.Empty;

      // The match ignores case and keeps the machine's spelling: a request for "win7rtm" stores
      // "WIN7RTM".
      _shimOnMachine = _shimsOnMachine.FirstOrDefault(s => s.Equals(_shim, StringComparison.OrdinalIgnoreCase));

      if (string.IsNullOrWhiteSpace(_shimOnMachine))
        LogWarning();

      return _shimOnMachine ?? string.Empty;
    }

    private void LogWarning()
    {
      _log.Warn("Shims '" + _shim + "' not found in shims' database.");
    }

    internal bool IsValid()
    {
      return !string.IsNullOrWhiteSpace(ShimOnMachine());
    }

    internal void Apply()
    {
      if (!IsValid())
        return;

      // An unset variable gives null, which concatenates as empty; the Trim below removes the
      // resulting leading space.
      var existingShims = Environment.GetEnvironmentVariable(CompatLayer) + " " + _shimOnMachine;
      // Distinct drops repeats, so applying "A" when "A B" is already set gives "A A"→ "A B A"
      // split, then "A B".
      var shims = string.Join(" ", existingShims.Trim().Split(' ').Distinct());
      Environment.SetEnvironmentVariable(CompatLayer, shims);

      _log.Info("Shim(s) applied: " + Environment.GetEnvironmentVariable(CompatLayer));
    }
  }
}
