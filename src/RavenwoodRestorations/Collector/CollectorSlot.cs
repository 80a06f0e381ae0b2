/*
 * Serializable bundle of settings for one collector slot: the item prefab name, the slot's
 * transform, and numbers for fill timing, item and visual caps, and how visuals are scattered and
 * layered.
 */
using System;
using UnityEngine;

namespace RavenwoodRestorations.Collector;

// Per-slot configuration for a collector.
[Serializable]
public class CollectorSlot {
  public string m_itemPrefabName = null!;

  public Transform m_slotTransform = null!;

  public float m_fitSize;

  public float m_fillHeight;

  public float m_fillTime = 300f;

  public int m_maxItems = 5;

  public int m_maxVisuals = 8;

  public float m_visualScale = 0.35f;

  public float m_scatterRadius = 0.12f;

  public float m_heightOffset = 0.05f;

  public int m_itemsPerLayer = 8;

  public float m_layerHeight = 0.05f;
}
