/*
 * Request body for a deploy refresh token. Both flags default to false, and
 * DeployTokenExpirationInSeconds has no initialiser, so it is 0 unless set.
 */
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Licensing.DeployRefreshToken
{
	[UsedImplicitly(ImplicitUseTargetFlags.Members)]
	public class DeployRefreshTokenRequestDto
	{
		/// <summary>
		/// Evaluates to 3,153,600,000. The L suffixes keep the product in long arithmetic, which it
		/// needs because the value exceeds int.MaxValue.
		/// </summary>
		private const long DefaultOfOneYearInSeconds = 365L * 24L * 60L * 60L * 100L;

		public bool IsVdiToken { get; set; } = false;
		public long RunTokenExpirationInSeconds { get; set; } = DefaultOfOneYearInSeconds;
		public long DeployTokenExpirationInSeconds { get; set; }
		public bool ShouldValidateUserSidHash { get; set; } = false;
	}
}
