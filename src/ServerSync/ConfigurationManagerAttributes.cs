/*
 * Carries a nullable ReadOnly flag, false by default, for configuration entries.
 */
using JetBrains.Annotations;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly]
	public bool? ReadOnly = false;
}
