/*
 * Lets a placed piece build up fill time for each slot, keeps it in the network object's ZDO, and
 * shows progress as copies of the slot's item inside the nearest basket mesh. Awake resolves the
 * slots in order: first the inspector list, then GetDefaultSlots, then a layout registered under
 * the prefab name. It then applies config values, fits each slot to a basket and attaches a
 * CollectorBasket for interaction. UpdateCollector runs every 10 seconds: the ZDO owner adds
 * elapsed game time to each fill while CanCollect holds, and each peer rebuilds a slot's visuals
 * when its visual count changes. Collecting goes by RPC to the owner, which spawns the drops,
 * zeroes the fill and tells everyone to clear that slot.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RavenwoodRestorations.Collector;

public class Collector : MonoBehaviour
{
	/// <summary>
	/// Links an item prefab name to the child transform that marks its slot; an empty MarkerName
	/// means the transform carries the item's name.
	/// </summary>
	public struct SlotLayout
	{
		public string ItemName;

		public string MarkerName;
	}

	/// <summary>
	/// Live instances, added in Start and removed in OnDestroy, so OnTuningChanged can reach every
	/// one of them.
	/// </summary>
	public static readonly List<Collector> s_collectors = new List<Collector>();

	/// <summary>
	/// Keyed by prefab name without "(Clone)"; registering the same name again replaces the earlier
	/// list.
	/// </summary>
	private static readonly Dictionary<string, List<SlotLayout>> s_layouts = new Dictionary<string, List<SlotLayout>>();

	/// <summary>
	/// ZDO key holding the tick count of the last fill update.
	/// </summary>
	private static readonly int s_lastTimeKey = "rw_collector_lastTime".GetStableHashCode();

	/// <summary>
	/// Item names already warned about, so a missing prefab is logged once per name across all
	/// collectors.
	/// </summary>
	private static readonly HashSet<string> s_warnedItems = new HashSet<string>();

	public bool m_onlyCollectAtNight;

	public bool m_requireClearSky;

	/// <summary>
	/// Cover fraction at or above which collection is blocked; only used when m_requireClearSky is
	/// set and m_coverPoint is assigned.
	/// </summary>
	[global::UnityEngine.Range(0f, 1f)]
	public float m_maxCover = 0.6f;

	public Transform m_coverPoint;

	public List<CollectorSlot> m_slotDefinitions;

	public string m_name = "$piece_collector";

	public ZNetView m_nview;

	/// <summary>
	/// Visual count currently built per slot; -1 forces a rebuild on the next UpdateVisuals, and
	/// null disables visuals when there is no ZDO.
	/// </summary>
	private int[] m_shownVisuals;

	private string[] m_itemNames;

	/// <summary>
	/// Last hover string per slot, with the level and blocked state it was built for.
	/// </summary>
	private string[] m_hoverText;

	private int[] m_hoverLevel;

	private bool[] m_hoverBlocked;

	private int[] m_fillKeys;

	public static void RegisterLayout(string prefabName, List<SlotLayout> slots)
	{
		s_layouts[prefabName] = slots;
	}

	/// <summary>
	/// Re-tunes and re-fits every live collector, then resets the shown counts so each slot
	/// rebuilds with the new scale and counts; the null check skips destroyed objects still in the
	/// list.
	/// </summary>
	public static void OnTuningChanged(object sender, EventArgs args)
	{
		foreach (Collector collector in s_collectors)
		{
			if (!(collector == null))
			{
				collector.ApplyTuning();
				for (int i = 0; i < collector.m_slotDefinitions.Count; i++)
				{
					collector.SetUpBasket(i);
				}
				collector.ForceVisualRebuild();
			}
		}
	}

	private void ForceVisualRebuild()
	{
		if (m_shownVisuals == null)
		{
			return;
		}
		for (int i = 0; i < m_shownVisuals.Length; i++)
		{
			m_shownVisuals[i] = -1;
		}
		UpdateVisuals();
	}

	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		if (m_slotDefinitions == null || m_slotDefinitions.Count == 0)
		{
			m_slotDefinitions = GetDefaultSlots();
		}
		if (m_slotDefinitions.Count == 0)
		{
			m_slotDefinitions = BuildSlotsFromLayout();
		}
		// ApplyTuning must run before SetUpBasket, because the basket layer height uses
		// m_maxVisuals and m_itemsPerLayer.
		ApplyTuning();
		for (int i = 0; i < m_slotDefinitions.Count; i++)
		{
			SetUpBasket(i);
		}
		if (!(m_nview == null) && !(m_nview.GetZDO() == null))
		{
			m_shownVisuals = new int[m_slotDefinitions.Count];
			m_fillKeys = new int[m_slotDefinitions.Count];
			for (int j = 0; j < m_slotDefinitions.Count; j++)
			{
				m_shownVisuals[j] = -1;
				m_fillKeys[j] = ("rw_collector_fill" + j).GetStableHashCode();
			}
			// Only the owner seeds the time, and only when none is stored, so later loads keep
			// measuring from the first spawn.
			if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_lastTimeKey) == 0L)
			{
				m_nview.GetZDO().Set(s_lastTimeKey, ZNet.instance.GetTime().Ticks);
			}
			m_nview.Register<int>("RPC_Collect", RPC_Collect);
			m_nview.Register<int>("RPC_SlotEmptied", RPC_SlotEmptied);
		}
	}

	protected virtual List<CollectorSlot> GetDefaultSlots()
	{
		return new List<CollectorSlot>();
	}

	/// <summary>
	/// Missing markers are skipped with a warning, so slot indices follow only the markers found; a
	/// three-entry layout with the middle marker missing gives slots 0 and 1.
	/// </summary>
	private List<CollectorSlot> BuildSlotsFromLayout()
	{
		List<CollectorSlot> slots = new List<CollectorSlot>();
		string key = gameObject.name.Replace("(Clone)", "").Trim();
		if (!s_layouts.TryGetValue(key, out var layout))
		{
			RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning("no collector layout registered for '" + key + "'");
			return slots;
		}
		foreach (SlotLayout slotLayout in layout)
		{
			string markerName = (string.IsNullOrEmpty(slotLayout.MarkerName) ? slotLayout.ItemName : slotLayout.MarkerName);
			Transform marker = transform.Find(markerName);
			if (marker == null)
			{
				RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning(key + " has no '" + markerName + "' slot transform");
				continue;
			}
			slots.Add(new CollectorSlot
			{
				m_itemPrefabName = slotLayout.ItemName,
				m_slotTransform = marker
			});
		}
		return slots;
	}

	private void ApplyTuning()
	{
		foreach (CollectorSlot slot in m_slotDefinitions)
		{
			// Config fill time is in minutes; 30 gives 1800 seconds.
			slot.m_fillTime = RavenwoodRestorationsPlugin.CollectorFillTime.Value * 60f;
			slot.m_maxItems = RavenwoodRestorationsPlugin.CollectorYield.Value;
			slot.m_maxVisuals = RavenwoodRestorationsPlugin.CollectorMaxVisuals.Value;
			slot.m_itemsPerLayer = RavenwoodRestorationsPlugin.CollectorItemsPerLayer.Value;
			slot.m_visualScale = RavenwoodRestorationsPlugin.CollectorItemScale.Value;
		}
	}

	/// <summary>
	/// Fits the marker into its nearest basket. For a 1×0.5×1 mesh at scale 1: height 0.5, marker
	/// raised 0.04, radius 0.5, fitSize 0.175, scatter radius 0.44 − 0.0875 − 0.02 = 0.3325; with
	/// 12 visuals at 4 per layer there are 3 layers of about 0.067 each, and the fill height is
	/// 0.425.
	/// </summary>
	private void SetUpBasket(int slotIndex)
	{
		CollectorSlot collectorSlot = m_slotDefinitions[slotIndex];
		Transform slotTransform = collectorSlot.m_slotTransform;
		if (slotTransform == null)
		{
			return;
		}
		slotTransform.gameObject.layer = gameObject.layer;
		// Resets the marker scale so the collider and the spawned visuals are not stretched by it.
		slotTransform.localScale = Vector3.one;
		Transform basket = NearestBasket(slotTransform);
		if (basket != null)
		{
			Bounds bounds = basket.GetComponent<MeshFilter>().sharedMesh.bounds;
			float basketHeight = bounds.size.y * Mathf.Abs(basket.lossyScale.y);
			Vector3 basketPosition = transform.InverseTransformPoint(basket.position);
			slotTransform.localPosition = basketPosition + Vector3.up * (basketHeight * 0.08f);
			float basketRadius = Mathf.Min(bounds.size.x, bounds.size.z) * 0.5f * Mathf.Abs(basket.lossyScale.x);
			collectorSlot.m_heightOffset = 0f;
			collectorSlot.m_fitSize = basketRadius * 0.35f;
			float innerRadius = basketRadius * 0.88f;
			collectorSlot.m_scatterRadius = Mathf.Max(0f, innerRadius - collectorSlot.m_fitSize * 0.5f - basketRadius * 0.04f);
			int layerCount = Mathf.Max(1, Mathf.CeilToInt((float)collectorSlot.m_maxVisuals / Mathf.Max(1, collectorSlot.m_itemsPerLayer)));
			collectorSlot.m_layerHeight = basketHeight * 0.4f / layerCount;
			collectorSlot.m_fillHeight = basketHeight * 0.85f;
			// Caps the collider half-width at 45% of the gap to the neighbouring basket so
			// adjacent slot colliders do not overlap; radius 0.5 and spacing 0.8 give 0.36, and
			// with no neighbour the full radius is used.
			float spacing = NearestBasketSpacing(basket);
			float halfWidth = ((spacing > 0f) ? Mathf.Min(basketRadius, spacing * 0.45f) : basketRadius);
			BoxCollider boxCollider = slotTransform.gameObject.GetComponent<BoxCollider>();
			if (boxCollider == null)
			{
				boxCollider = slotTransform.gameObject.AddComponent<BoxCollider>();
			}
			boxCollider.isTrigger = false;
			boxCollider.center = new Vector3(0f, basketHeight * 0.5f, 0f);
			boxCollider.size = new Vector3(halfWidth * 2f, basketHeight * 1.1f, halfWidth * 2f);
		}
		// Reused when present, so repeated calls from OnTuningChanged do not stack components.
		CollectorBasket collectorBasket = slotTransform.gameObject.GetComponent<CollectorBasket>();
		if (collectorBasket == null)
		{
			collectorBasket = slotTransform.gameObject.AddComponent<CollectorBasket>();
		}
		collectorBasket.m_collector = this;
		collectorBasket.m_slot = slotIndex;
	}

	/// <summary>
	/// Compares horizontal distance only, ignoring height; on equal distances the first mesh found
	/// wins. Returns null when "New/Baskets" is missing or holds no mesh.
	/// </summary>
	private Transform NearestBasket(Transform marker)
	{
		Transform baskets = transform.Find("New/Baskets");
		if (baskets == null)
		{
			return null;
		}
		Transform result = null;
		float nearestSqrDistance = float.MaxValue;
		foreach (MeshFilter meshFilter in baskets.GetComponentsInChildren<MeshFilter>(includeInactive: true))
		{
			if (!(meshFilter.sharedMesh == null))
			{
				Vector3 offset = meshFilter.transform.position - marker.position;
				float sqrDistance = offset.x * offset.x + offset.z * offset.z;
				if (!(sqrDistance >= nearestSqrDistance))
				{
					nearestSqrDistance = sqrDistance;
					result = meshFilter.transform;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Horizontal distance to the closest other basket mesh, or 0 when there is none.
	/// </summary>
	private float NearestBasketSpacing(Transform basket)
	{
		Transform baskets = transform.Find("New/Baskets");
		if (baskets == null)
		{
			return 0f;
		}
		float nearestDistance = float.MaxValue;
		foreach (MeshFilter meshFilter in baskets.GetComponentsInChildren<MeshFilter>(includeInactive: true))
		{
			if (!(meshFilter.sharedMesh == null) && !(meshFilter.transform == basket))
			{
				Vector3 offset = meshFilter.transform.position - basket.position;
				float distance = Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
				if (distance < nearestDistance)
				{
					nearestDistance = distance;
				}
			}
		}
		if (!(nearestDistance == float.MaxValue))
		{
			return nearestDistance;
		}
		return 0f;
	}

	public void Start()
	{
		// Registers even without a ZDO; only the repeating update needs one.
		s_collectors.Add(this);
		if (!(m_nview == null) && !(m_nview.GetZDO() == null))
		{
			InvokeRepeating("UpdateCollector", 1f, 10f);
		}
	}

	public void OnDestroy()
	{
		s_collectors.Remove(this);
	}

	public bool HaveFreeSpace()
	{
		if (!m_requireClearSky || m_maxCover <= 0f || m_coverPoint == null)
		{
			return true;
		}
		// Blocked once the cover reaches m_maxCover.
		Cover.GetCoverForPoint(m_coverPoint.position, out var cover, out var _, 0.5f);
		return cover < m_maxCover;
	}

	public bool CanCollect()
	{
		if (HaveFreeSpace())
		{
			if (m_onlyCollectAtNight)
			{
				return !EnvMan.IsDaylight();
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Reads the stored time, defaulting to now, overwrites it with now and returns the gap in
	/// seconds; a backwards clock gives 0. It writes the ZDO, so only the owner calls it.
	/// </summary>
	private float GetDeltaTime()
	{
		DateTime time = ZNet.instance.GetTime();
		DateTime lastTime = new DateTime(m_nview.GetZDO().GetLong(s_lastTimeKey, time.Ticks));
		m_nview.GetZDO().Set(s_lastTimeKey, time.Ticks);
		double totalSeconds = (time - lastTime).TotalSeconds;
		if (!(totalSeconds < 0.0))
		{
			return (float)totalSeconds;
		}
		return 0f;
	}

	public void UpdateCollector()
	{
		if (m_nview == null || !m_nview.IsValid() || m_slotDefinitions == null)
		{
			return;
		}
		if (m_nview.IsOwner())
		{
			// Taken before CanCollect, so time spent blocked is consumed and never credited later.
			float deltaTime = GetDeltaTime();
			if (CanCollect())
			{
				for (int i = 0; i < m_slotDefinitions.Count; i++)
				{
					CollectorSlot collectorSlot = m_slotDefinitions[i];
					if (!(collectorSlot.m_fillTime <= 0f))
					{
						// Capped at the fill time: 1795 + 10 with a fill time of 1800 gives 1800.
						SetFill(i, Mathf.Min(GetFill(i) + deltaTime, collectorSlot.m_fillTime));
					}
				}
			}
		}
		// Runs on every peer, reading the fill that the ZDO syncs from the owner.
		UpdateVisuals();
	}

	public float GetFill(int slot)
	{
		// Returns 0 before Awake has made the keys.
		if (!m_nview.IsValid() || m_fillKeys == null)
		{
			return 0f;
		}
		return m_nview.GetZDO().GetFloat(m_fillKeys[slot]);
	}

	public void SetFill(int slot, float fill)
	{
		m_nview.GetZDO().Set(m_fillKeys[slot], fill);
	}

	private float GetRatio(int slot)
	{
		CollectorSlot collectorSlot = m_slotDefinitions[slot];
		// A zero or negative fill time counts as always full.
		if (!(collectorSlot.m_fillTime <= 0f))
		{
			return Mathf.Clamp01(GetFill(slot) / collectorSlot.m_fillTime);
		}
		return 1f;
	}

	/// <summary>
	/// Items round down so only whole items are paid out, while visuals round: ratio 0.7 with 5
	/// items gives 3, and with 12 visuals gives 8.
	/// </summary>
	public int GetSlotLevel(int slot)
	{
		return Mathf.Clamp(Mathf.FloorToInt(GetRatio(slot) * m_slotDefinitions[slot].m_maxItems), 0, m_slotDefinitions[slot].m_maxItems);
	}

	public int GetVisualCount(int slot)
	{
		return Mathf.Clamp(Mathf.RoundToInt(GetRatio(slot) * m_slotDefinitions[slot].m_maxVisuals), 0, m_slotDefinitions[slot].m_maxVisuals);
	}

	public void UpdateVisuals()
	{
		if (m_shownVisuals == null)
		{
			return;
		}
		for (int i = 0; i < m_slotDefinitions.Count; i++)
		{
			int visualCount = GetVisualCount(i);
			if (visualCount != m_shownVisuals[i])
			{
				m_shownVisuals[i] = visualCount;
				RebuildSlotVisuals(i, visualCount);
			}
		}
	}

	/// <summary>
	/// Clears the marker's children and lays out targetCount copies from scratch; the first copy is
	/// the template itself.
	/// </summary>
	public void RebuildSlotVisuals(int slotIndex, int targetCount)
	{
		CollectorSlot collectorSlot = m_slotDefinitions[slotIndex];
		Transform slotTransform = collectorSlot.m_slotTransform;
		if (slotTransform == null)
		{
			return;
		}
		for (int i = slotTransform.childCount - 1; i >= 0; i--)
		{
			// Destroy is deferred to the end of the frame, so the old children still exist while
			// the new ones are placed.
			UnityEngine.Object.Destroy(slotTransform.GetChild(i).gameObject);
		}
		if (targetCount <= 0 || string.IsNullOrWhiteSpace(collectorSlot.m_itemPrefabName) || ObjectDB.instance == null)
		{
			return;
		}
		GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(collectorSlot.m_itemPrefabName);
		if (itemPrefab == null)
		{
			if (s_warnedItems.Add(collectorSlot.m_itemPrefabName))
			{
				RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning((object)("no item prefab named '" + collectorSlot.m_itemPrefabName + "' - basket stays empty"));
			}
			return;
		}
		// Uses the prefab's "attach" child when present, otherwise the whole prefab.
		Transform source = itemPrefab.transform.Find("attach") ?? itemPrefab.transform;
		int itemsPerLayer = Mathf.Max(1, collectorSlot.m_itemsPerLayer);
		// Seeded by slot index so the jitter repeats on each rebuild, and items keep their places
		// as the count changes.
		System.Random random = new System.Random(slotIndex * 9871 + 13);
		GameObject template = UnityEngine.Object.Instantiate(source.gameObject, slotTransform.position, slotTransform.rotation, slotTransform);
		template.transform.localScale = source.localScale;
		StripForDisplay(template);
		Bounds bounds = WorldBounds(template);
		// Nothing renderable means nothing is shown; m_shownVisuals still records the count, so no
		// retry happens until the count changes.
		if (bounds.size == Vector3.zero)
		{
			UnityEngine.Object.Destroy(template);
			return;
		}
		if (collectorSlot.m_fitSize > 0f)
		{
			float largestSide = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
			if (largestSide > 0.0001f)
			{
				// Scales the largest side to fitSize × visualScale: largest 0.5 with fitSize 0.175
				// and scale 1 gives a factor of 0.35.
				template.transform.localScale = source.localScale * (collectorSlot.m_visualScale * collectorSlot.m_fitSize / largestSide);
				bounds = WorldBounds(template);
			}
		}
		// Lifts each copy by its pivot-to-bottom distance so it rests on the marker plane instead
		// of sinking.
		float pivotHeight = template.transform.position.y - bounds.min.y;
		float layerStep = Mathf.Max(bounds.size.y * 0.7f, collectorSlot.m_layerHeight);
		int levels = 1;
		if (collectorSlot.m_fillHeight > 0f && layerStep > 0.0001f)
		{
			// Counts the vertical levels that fit in the fill height, and later layers stack on
			// the top one: fill 0.425, item height 0.1, step 0.07 gives floor(0.325 / 0.07) + 1 =
			// 5.
			levels = Mathf.Max(1, Mathf.FloorToInt((collectorSlot.m_fillHeight - bounds.size.y) / layerStep) + 1);
		}
		for (int i = 0; i < targetCount; i++)
		{
			int layer = i / itemsPerLayer;
			int indexInLayer = i % itemsPerLayer;
			int itemsInLayer = Mathf.Min(itemsPerLayer, targetCount - layer * itemsPerLayer);
			// With 4 per layer and 6 items, i = 5 is in layer 1 at index 1 of 2, giving a fraction
			// of 0.75. The square root spreads items evenly over the disc area.
			float areaFraction = (indexInLayer + 0.5f) / Mathf.Max(1, itemsInLayer);
			float radius = collectorSlot.m_scatterRadius * Mathf.Sqrt(areaFraction);
			float angle = indexInLayer * 2.3999631f + layer * 0.7f;
			// Higher layers shrink the ring by 16% per layer, down to no less than 35%.
			radius *= Mathf.Max(0.35f, 1f - layer * 0.16f);
			radius *= 1f + ((float)random.NextDouble() - 0.5f) * 0.18f;
			angle += ((float)random.NextDouble() - 0.5f) * 0.35f;
			float yaw = (float)random.NextDouble() * 360f;
			Vector3 localOffset = new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
			Vector3 position = slotTransform.TransformPoint(localOffset);
			int level = Mathf.Min(layer, levels - 1);
			position.y += collectorSlot.m_heightOffset + level * layerStep + pivotHeight;
			GameObject visual = ((i == 0) ? template : UnityEngine.Object.Instantiate(template, position, slotTransform.rotation, slotTransform));
			visual.transform.SetPositionAndRotation(position, slotTransform.rotation * Quaternion.Euler(0f, yaw, 0f));
			visual.name = collectorSlot.m_itemPrefabName + "_" + i;
		}
	}

	/// <summary>
	/// DestroyImmediate makes the removal happen at once, so the template is measured and cloned
	/// without colliders or rigidbodies.
	/// </summary>
	private static void StripForDisplay(GameObject go)
	{
		Collider[] colliders = go.GetComponentsInChildren<Collider>(includeInactive: true);
		for (int i = 0; i < colliders.Length; i++)
		{
			UnityEngine.Object.DestroyImmediate(colliders[i]);
		}
		Rigidbody[] rigidbodies = go.GetComponentsInChildren<Rigidbody>(includeInactive: true);
		for (int i = 0; i < rigidbodies.Length; i++)
		{
			UnityEngine.Object.DestroyImmediate(rigidbodies[i]);
		}
		foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(includeInactive: true))
		{
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}
	}

	/// <summary>
	/// Union of all non-particle renderer bounds; with none, it returns zero-size bounds, which the
	/// caller treats as nothing to show.
	/// </summary>
	private static Bounds WorldBounds(GameObject go)
	{
		bool any = false;
		Bounds result = default(Bounds);
		foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(includeInactive: true))
		{
			if (renderer is ParticleSystemRenderer)
			{
				continue;
			}
			if (any)
			{
				result.Encapsulate(renderer.bounds);
				continue;
			}
			result = renderer.bounds;
			any = true;
		}
		if (!any)
		{
			return new Bounds(go.transform.position, Vector3.zero);
		}
		return result;
	}

	public void RPC_SlotEmptied(long sender, int slot)
	{
		if (m_shownVisuals != null && slot >= 0 && slot < m_slotDefinitions.Count)
		{
			// Setting the shown count to 0 here stops the next UpdateVisuals from rebuilding again
			// while the fill is 0.
			m_shownVisuals[slot] = 0;
			RebuildSlotVisuals(slot, 0);
		}
	}

	public bool HasSlot(int slot)
	{
		if (m_slotDefinitions != null && slot >= 0)
		{
			return slot < m_slotDefinitions.Count;
		}
		return false;
	}

	/// <summary>
	/// The name is cached only once the prefab is found; until then the raw prefab name is returned
	/// and the lookup is retried.
	/// </summary>
	public string GetSlotItemName(int slot)
	{
		if (m_itemNames == null)
		{
			m_itemNames = new string[m_slotDefinitions.Count];
		}
		if (m_itemNames[slot] != null)
		{
			return m_itemNames[slot];
		}
		string itemPrefabName = m_slotDefinitions[slot].m_itemPrefabName;
		GameObject itemPrefab = ((ObjectDB.instance == null) ? null : ObjectDB.instance.GetItemPrefab(itemPrefabName));
		if (itemPrefab == null)
		{
			return itemPrefabName;
		}
		m_itemNames[slot] = itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
		return m_itemNames[slot];
	}

	/// <summary>
	/// Rebuilds the localized text only when the slot's level or blocked state changes.
	/// </summary>
	public string GetSlotHoverText(int slot)
	{
		if (!HasSlot(slot))
		{
			return "";
		}
		if (!PrivateArea.CheckAccess(transform.position, 0f, flash: false, wardCheck: false))
		{
			return Localization.instance.Localize(m_name + "\n$piece_noaccess");
		}
		int slotLevel = GetSlotLevel(slot);
		bool blocked = !CanCollect();
		if (m_hoverText == null)
		{
			m_hoverText = new string[m_slotDefinitions.Count];
			m_hoverLevel = new int[m_slotDefinitions.Count];
			m_hoverBlocked = new bool[m_slotDefinitions.Count];
			for (int i = 0; i < m_hoverLevel.Length; i++)
			{
				m_hoverLevel[i] = -1;
			}
		}
		if (m_hoverText[slot] != null && m_hoverLevel[slot] == slotLevel && m_hoverBlocked[slot] == blocked)
		{
			return m_hoverText[slot];
		}
		string slotItemName = GetSlotItemName(slot);
		string text;
		if (slotLevel <= 0)
		{
			text = Localization.instance.Localize(m_name + " ( " + slotItemName + " )\n" + (blocked ? "$piece_collector_blocked" : "$piece_collector_filling"));
		}
		else
		{
			text = Localization.instance.Localize($"{m_name} ( {slotItemName} x {slotLevel} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_collector_collect");
		}
		m_hoverText[slot] = text;
		m_hoverLevel[slot] = slotLevel;
		m_hoverBlocked[slot] = blocked;
		return text;
	}

	/// <summary>
	/// Returns false only for an unknown slot; denied access and empty slots still count as
	/// handled.
	/// </summary>
	public bool CollectSlot(int slot, Humanoid user)
	{
		if (!HasSlot(slot))
		{
			return false;
		}
		if (!PrivateArea.CheckAccess(transform.position))
		{
			return true;
		}
		if (GetSlotLevel(slot) <= 0)
		{
			user.Message(MessageHud.MessageType.Center, (!CanCollect()) ? "$piece_collector_blocked" : "$piece_collector_filling");
			return true;
		}
		// The local level check is repeated by the owner inside RPC_Collect.
		m_nview.InvokeRPC("RPC_Collect", slot);
		return true;
	}

	/// <summary>
	/// Runs only on the owner. It spawns one drop per whole item, each raised 0.15 above the last
	/// and jittered within 0.2, then zeroes the fill, so a part-filled item is lost: 3.5 items'
	/// worth gives 3 drops. If the prefab is missing, the fill is kept.
	/// </summary>
	public void RPC_Collect(long sender, int slot)
	{
		if (!m_nview.IsOwner() || slot < 0 || slot >= m_slotDefinitions.Count)
		{
			return;
		}
		int slotLevel = GetSlotLevel(slot);
		if (slotLevel <= 0)
		{
			return;
		}
		CollectorSlot collectorSlot = m_slotDefinitions[slot];
		GameObject prefab = ZNetScene.instance.GetPrefab(collectorSlot.m_itemPrefabName);
		if (prefab == null)
		{
			return;
		}
		Vector3 origin = ((collectorSlot.m_slotTransform != null) ? collectorSlot.m_slotTransform.position : transform.position) + Vector3.up * 0.3f;
		for (int i = 0; i < slotLevel; i++)
		{
			Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.2f;
			GameObject drop = UnityEngine.Object.Instantiate(prefab, origin + new Vector3(jitter.x, 0.15f * i, jitter.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
			ItemDrop.OnCreateNew(drop, false);
		}
		SetFill(slot, 0f);
		// Broadcast so every peer clears the slot's visuals at once.
		m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SlotEmptied", slot);
	}
}
