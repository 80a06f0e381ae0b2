/*
 * Base for synced entries: the wrapped BepInEx entry, a stored local value and a sync flag.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	public abstract ConfigEntryBase BaseConfig { get; }

	public object LocalBaseValue;

	public bool SynchronizedConfig = true;
}
