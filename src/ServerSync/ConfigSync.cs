using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
/// Registers a plugin's config entries and custom values under one name, for the server to hand to its clients.
/// </summary>
[PublicAPI]
internal sealed class ConfigSync
{
	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;

	private readonly HashSet<OwnConfigEntryBase> allConfigs = new();
	private readonly HashSet<CustomSyncedValueBase> allCustomValues = new();
	private OwnConfigEntryBase? lockedConfig;

	public ConfigSync(string name)
	{
		Name = name;
	}

	/// <summary>
	/// Whether this side's values are the live ones: true unless it is a client connected to a server.
	/// </summary>
	public bool IsSourceOfTruth { get; private set; } = true;

	/// <summary>
	/// The lock holds while the locking entry's numeric value is not 0.
	/// </summary>
	public bool IsLocked => lockedConfig != null &&
	                        ((IConvertible)lockedConfig.BaseConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0;

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		if (allConfigs.OfType<SyncedConfigEntry<T>>().FirstOrDefault(c => c.SourceConfig == configEntry) is { } existing)
		{
			return existing;
		}

		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField").SetValue(configEntry.Description,
			configEntry.Description.Tags.Append(new ConfigurationManagerAttributes()).ToArray());
		allConfigs.Add(syncedEntry);
		return syncedEntry;
	}

	public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
	{
		SyncedConfigEntry<T> syncedEntry = AddConfigEntry(lockingConfig);
		lockedConfig = syncedEntry;
		return syncedEntry;
	}

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		if (allCustomValues.Any(v => v.Identifier == customValue.Identifier))
		{
			throw new ArgumentException($"Duplicate custom synced value identifier {customValue.Identifier}");
		}

		allCustomValues.Add(customValue);
	}
}
