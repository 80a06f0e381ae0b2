using System;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
/// A value that is not a config entry, synced under its identifier. LocalBaseValue holds this side's own value while
/// the server's is live.
/// </summary>
[PublicAPI]
internal abstract class CustomSyncedValueBase
{
	public object? LocalBaseValue;

	public readonly string Identifier;

	public readonly Type Type;

	public readonly int Priority;

	protected readonly ConfigSync configSync;

	private object? boxedValue;

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		this.configSync = configSync;
		Identifier = identifier;
		Type = type;
		Priority = priority;
		configSync.AddCustomValue(this);
	}

	protected bool localIsOwner => configSync.IsSourceOfTruth;

	public event Action? ValueChanged;

	public object? BoxedValue
	{
		get => boxedValue;
		set
		{
			boxedValue = value;
			ValueChanged?.Invoke();
		}
	}
}
