/*
 * Captures, once, the current process's Windows user SID and the local machine's account-domain
 * SID in the static System instance. Also maps three well-known service account names to their
 * fixed SIDs.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace Fennetia.Container.Core.Licensing
{
	public class Sid
	{
		/// <summary>
		/// Built during type initialisation, so a failure in GetMachineSid surfaces as a
		/// TypeInitializationException on first use of Sid.
		/// </summary>
		public readonly static Sid System = new Sid(GetUserSid(), GetMachineSid());
	    public const string LocalSystemSid = "S-1-5-18";
	    public const string NtAuthorityLocalServiceSid = "S-1-5-19";
	    public const string NtAuthorityNetworkServiceSid = "S-1-5-20";

	    private readonly static Dictionary<string, string> UsernamesToSidMapping = new Dictionary<string, string>
	    {
	        {"LocalSystem", LocalSystemSid},
	        {@"NT Authority\LocalService", NtAuthorityLocalServiceSid},
	        {@"NT Authority\NetworkService", NtAuthorityNetworkServiceSid}
        };

	    private static string GetMachineSid()
        {
            var machineEntry = new DirectoryEntry("WinNT://" + Environment.MachineName + ",Computer");
		    // Reads objectSID from the first child of the WinNT computer entry. AccountDomainSid
		    // drops the final relative ID, so only the machine part remains.
		    var machineSid = machineEntry.Children.Cast<DirectoryEntry>().First().InvokeGet("objectSID");
            return new SecurityIdentifier((Byte[])machineSid, 0).AccountDomainSid.Value;
        }

		private static string GetUserSid()
		{
			// Null when the current identity has no user SID.
			return WindowsIdentity.GetCurrent().User?.Value;
		}

		public static string FromUsername(string username)
		{
		    // The lookup is case-sensitive. Any name not in the table, including a value that is
		    // already a SID, is returned unchanged.
		    if (!UsernamesToSidMapping.ContainsKey(username))
            {
                return username;
            }

		    return UsernamesToSidMapping[username];
		}

		private Sid(string userSid, string machineSid)
		{
			UserSid = userSid;
			MachineSid = machineSid;
		}

		public string UserSid { get; }
		public string MachineSid { get; }
	}
}
