using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
/// Registers a plugin's config entries and custom values under one name. The server hands its values to each client
/// that joins and to every client whenever one changes; a client keeps its own values in LocalBaseValue and gets them
/// back when it leaves. While the locking entry is on, only the server's admins may change a synced entry.
/// </summary>
[PublicAPI]
internal sealed class ConfigSync
{
	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;

	private static readonly List<ConfigSync> configSyncs = new();
	private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");

	private readonly HashSet<OwnConfigEntryBase> allConfigs = new();
	private readonly HashSet<CustomSyncedValueBase> allCustomValues = new();
	private readonly HashSet<ConfigFile> configFiles = new();
	private readonly Dictionary<ZRpc, string[]> peerVersions = new();
	private readonly Dictionary<OwnConfigEntryBase, object> serverValues = new();
	private string[]? serverVersion;
	private OwnConfigEntryBase? lockedConfig;
	private bool isServerAdmin;
	private bool processingServerUpdate;

	public ConfigSync(string name)
	{
		Name = name;
		configSyncs.Add(this);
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
		if (configFiles.Add(configEntry.ConfigFile))
		{
			configEntry.ConfigFile.SettingChanged += (_, args) => OnLocalChange(args.ChangedSetting);
		}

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
		customValue.ValueChanged += () =>
		{
			if (!processingServerUpdate && IsSourceOfTruth && ZNet.instance?.IsServer() == true)
			{
				Broadcast(Array.Empty<OwnConfigEntryBase>(), new[] { customValue });
			}
		};
	}

	/// <summary>
	/// A change made on this side: the server hands it to its clients. On a client, a synced entry goes to the server
	/// unless the lock holds and the client is no admin; then it is kept as the local value only, and the server's value
	/// stays live. The client's own value coming back, as a reload of its file does, is no change: the server's stays.
	/// </summary>
	private void OnLocalChange(ConfigEntryBase changed)
	{
		OwnConfigEntryBase? entry = allConfigs.FirstOrDefault(c => c.BaseConfig == changed);
		if (processingServerUpdate || entry == null || ZNet.instance == null)
		{
			return;
		}

		if (IsSourceOfTruth)
		{
			if (ZNet.instance.IsServer())
			{
				Broadcast(new[] { entry }, Array.Empty<CustomSyncedValueBase>());
			}

			return;
		}

		if (!entry.SynchronizedConfig)
		{
			return;
		}

		if (Equals(changed.BoxedValue, entry.LocalBaseValue))
		{
			Apply(() => changed.BoxedValue = serverValues[entry]);
			return;
		}

		entry.LocalBaseValue = changed.BoxedValue;
		if (IsLocked && !isServerAdmin)
		{
			Log.LogWarning($"{changed.Definition.Key} is locked by the server; the change is kept as the local value only");
			Apply(() => changed.BoxedValue = serverValues[entry]);
			return;
		}

		ZNet.instance.GetServerPeer()?.m_rpc.Invoke(Name + " ConfigSync", Package(new[] { entry }, Array.Empty<CustomSyncedValueBase>(), false));
	}

	private void Apply(Action change)
	{
		processingServerUpdate = true;
		try
		{
			change();
		}
		finally
		{
			processingServerUpdate = false;
		}
	}

	private void Broadcast(IEnumerable<OwnConfigEntryBase> entries, IEnumerable<CustomSyncedValueBase> values)
	{
		foreach (ZNetPeer peer in ZNet.instance.GetPeers())
		{
			Send(peer.m_rpc, entries, values);
		}
	}

	private void Send(ZRpc rpc, IEnumerable<OwnConfigEntryBase> entries, IEnumerable<CustomSyncedValueBase> values) =>
		rpc.Invoke(Name + " ConfigSync", Package(entries, values, ZNet.instance.IsAdmin(rpc.m_socket.GetHostName())));

	private static ZPackage Package(IEnumerable<OwnConfigEntryBase> entries, IEnumerable<CustomSyncedValueBase> values, bool isAdmin)
	{
		ZPackage pkg = new();
		pkg.Write(isAdmin);
		OwnConfigEntryBase[] synced = entries.Where(e => e.SynchronizedConfig).ToArray();
		pkg.Write(synced.Length);
		foreach (OwnConfigEntryBase entry in synced)
		{
			pkg.Write(entry.BaseConfig.Definition.Section);
			pkg.Write(entry.BaseConfig.Definition.Key);
			pkg.Write(entry.BaseConfig.GetSerializedValue());
		}

		CustomSyncedValueBase[] customValues = values.ToArray();
		pkg.Write(customValues.Length);
		foreach (CustomSyncedValueBase value in customValues)
		{
			pkg.Write(value.Identifier);
			pkg.Write(Convert.ToString(value.BoxedValue, CultureInfo.InvariantCulture) ?? "");
		}

		return pkg;
	}

	/// <summary>
	/// Values received: on a client they become the live values, its own kept in LocalBaseValue. On the server a client's
	/// change is taken when the lock is off or the client is an admin; otherwise the client gets the server's values back.
	/// </summary>
	private void RPC_ConfigSync(ZRpc rpc, ZPackage pkg)
	{
		bool server = ZNet.instance.IsServer();
		if (server && IsLocked && !ZNet.instance.IsAdmin(rpc.m_socket.GetHostName()))
		{
			Log.LogWarning($"Refused a change from {rpc.m_socket.GetHostName()}: the configuration is locked");
			Send(rpc, allConfigs, allCustomValues);
			return;
		}

		bool isAdmin = pkg.ReadBool();
		List<string> received = new();
		Apply(() =>
		{
			for (int i = pkg.ReadInt(); i > 0; i--)
			{
				string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
				OwnConfigEntryBase? entry = allConfigs.FirstOrDefault(c =>
					c.SynchronizedConfig && c.BaseConfig.Definition.Section == section && c.BaseConfig.Definition.Key == key);
				if (entry == null)
				{
					continue;
				}

				if (!server)
				{
					entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
				}

				entry.BaseConfig.SetSerializedValue(value);
				serverValues[entry] = entry.BaseConfig.BoxedValue;
				received.Add($"{key} = {value}");
			}

			for (int i = pkg.ReadInt(); i > 0; i--)
			{
				string identifier = pkg.ReadString(), value = pkg.ReadString();
				CustomSyncedValueBase? custom = allCustomValues.FirstOrDefault(v => v.Identifier == identifier);
				if (custom == null)
				{
					continue;
				}

				if (!server)
				{
					custom.LocalBaseValue ??= custom.BoxedValue;
				}

				custom.BoxedValue = custom.Type.IsEnum ? Enum.Parse(custom.Type, value)
					: Convert.ChangeType(value, custom.Type, CultureInfo.InvariantCulture);
				received.Add($"{identifier} = {value}");
			}
		});

		if (server)
		{
			Broadcast(allConfigs, allCustomValues);
			return;
		}

		IsSourceOfTruth = false;
		isServerAdmin = isAdmin;
		UpdateReadOnly();
		Log.LogInfo($"Received {Name} from the server: {string.Join(", ", received)}");
	}

	private void UpdateReadOnly()
	{
		foreach (OwnConfigEntryBase entry in allConfigs)
		{
			entry.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>().First().ReadOnly =
				!IsSourceOfTruth && entry.SynchronizedConfig && IsLocked && !isServerAdmin;
		}
	}

	/// <summary>
	/// Leaving the server: each local value comes back.
	/// </summary>
	private void ResetToLocalValues()
	{
		Apply(() =>
		{
			foreach (OwnConfigEntryBase entry in allConfigs.Where(e => e.LocalBaseValue != null))
			{
				entry.BaseConfig.BoxedValue = entry.LocalBaseValue!;
				entry.LocalBaseValue = null;
			}

			foreach (CustomSyncedValueBase custom in allCustomValues.Where(v => v.LocalBaseValue != null))
			{
				custom.BoxedValue = custom.LocalBaseValue;
				custom.LocalBaseValue = null;
			}
		});
		IsSourceOfTruth = true;
		isServerAdmin = false;
		UpdateReadOnly();
	}

	/// <summary>
	/// The peer's CurrentVersion and MinimumRequiredVersion; a client also keeps the server's for its error panel.
	/// </summary>
	private void RPC_VersionCheck(ZRpc rpc, ZPackage pkg)
	{
		string[] version = { pkg.ReadString(), pkg.ReadString() };
		peerVersions[rpc] = version;
		if (!ZNet.instance.IsServer())
		{
			serverVersion = version;
		}
	}

	private static bool IsOlder(string? version, string? required) =>
		Version.TryParse(version, out Version? have) && Version.TryParse(required, out Version? need) && have < need;

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
	private static class RegisterOnConnection
	{
		private static void Postfix(ZNetPeer peer)
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				peer.m_rpc.Register<ZPackage>(configSync.Name + " ConfigSync", configSync.RPC_ConfigSync);
				peer.m_rpc.Register<ZPackage>(configSync.Name + " VersionCheck", configSync.RPC_VersionCheck);
				ZPackage pkg = new();
				pkg.Write(configSync.CurrentVersion ?? "");
				pkg.Write(configSync.MinimumRequiredVersion ?? "");
				peer.m_rpc.Invoke(configSync.Name + " VersionCheck", pkg);
			}
		}
	}

	/// <summary>
	/// The server refuses a client older than its MinimumRequiredVersion, and hands the values to one it takes.
	/// </summary>
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
	private static class VersionGate
	{
		private static bool Prefix(ZNet __instance, ZRpc rpc)
		{
			if (!__instance.IsServer())
			{
				return true;
			}

			foreach (ConfigSync configSync in configSyncs)
			{
				if (configSync.peerVersions.TryGetValue(rpc, out string[] version) && IsOlder(version[0], configSync.MinimumRequiredVersion))
				{
					Log.LogWarning($"Peer ({rpc.m_socket.GetHostName()}) has {configSync.DisplayName} {version[0]}, older than {configSync.MinimumRequiredVersion}, disconnecting");
					rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
					return false;
				}
			}

			return true;
		}

		private static void Postfix(ZNet __instance, ZRpc rpc, bool __runOriginal)
		{
			if (!__instance.IsServer() || !__runOriginal)
			{
				return;
			}

			foreach (ConfigSync configSync in configSyncs)
			{
				configSync.Send(rpc, configSync.allConfigs, configSync.allCustomValues);
			}
		}
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
	private static class ResetOnDisconnect
	{
		private static void Prefix(ZNet __instance, ZNetPeer peer)
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				configSync.peerVersions.Remove(peer.m_rpc);
				if (!__instance.IsServer())
				{
					configSync.ResetToLocalValues();
				}
			}
		}
	}

	[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
	private static class ShowVersionError
	{
		private static void Postfix(FejdStartup __instance)
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				string[]? server = configSync.serverVersion;
				if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorVersion && IsOlder(configSync.CurrentVersion, server?[1]))
				{
					__instance.m_connectionFailedError.text +=
						$"\n{configSync.DisplayName} Installed: {configSync.CurrentVersion}\n Needed: {server![1]}";
				}
			}
		}
	}
}
