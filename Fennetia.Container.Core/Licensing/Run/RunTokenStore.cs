/*
 * Saves, finds, reads and deletes per-package run tokens, stored as files named "run-" plus the
 * package id plus ".token" inside one folder. Common, Local and Roaming each build a new instance
 * on every access. They are rooted in the fennetia\licences folder of the machine-wide, local or
 * roaming application data directory.
 */
using System;
using System.IO;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Licensing.Run
{
	public class RunTokenStore
	{
		private readonly string _storePath;

		private static string AccessTokenFileName(string packageId) { return "run-" + packageId + ".token"; }
		private const Environment.SpecialFolder CommonAppData = Environment.SpecialFolder.CommonApplicationData;
		private const Environment.SpecialFolder LocalAppData = Environment.SpecialFolder.LocalApplicationData;
		private const Environment.SpecialFolder RoamingAppData = Environment.SpecialFolder.ApplicationData;

		public static RunTokenStore Common =>
			new RunTokenStore(Environment.GetFolderPath(CommonAppData) + @"\fennetia\licences");

		public static RunTokenStore Local =>
			new RunTokenStore(Environment.GetFolderPath(LocalAppData) + @"\fennetia\licences");

		public static RunTokenStore Roaming =>
			new RunTokenStore(Environment.GetFolderPath(RoamingAppData) + @"\fennetia\licences");

		public static RunTokenStore CreateFrom(DeploymentScope scope)
		{
			// A user scope maps to Local and any other scope maps to Common. Roaming is never
			// returned here.
			return scope.IsUser ? Local : Common;
		}

		public RunTokenStore(string storePath)
		{
			_storePath = storePath;
		}

		public void Save(JwtToken accessToken, PackageId packageId)
		{
			if (!LongPathDirectory.Exists(_storePath))
			{
				LongPathDirectory.Create(_storePath, true);
			}

			// An existing token file is left untouched, so Save never overwrites an earlier token
			// for the same package.
			if (!LongPathFile.Exists(Path.Combine(_storePath, AccessTokenFileName(packageId))))
			{
				LongPathFile.WriteAllText(Path.Combine(_storePath, AccessTokenFileName(packageId)), accessToken.RawString());
			}
		}

		public bool HasToken(PackageId packageId)
		{
			return LongPathFile.Exists(Path.Combine(_storePath, AccessTokenFileName(packageId)));
		}

		public JwtToken AccessToken(PackageId packageId)
		{
			return JwtToken.Create(LongPathFile.ReadAllText(Path.Combine(_storePath, AccessTokenFileName(packageId))));
		}

		public void Remove(PackageId packageId)
		{
			// Checking first makes removing an absent token a no-op.
			if(HasToken(packageId))
				LongPathFile.Delete(Path.Combine(_storePath, AccessTokenFileName(packageId)));
		}
	}
}
