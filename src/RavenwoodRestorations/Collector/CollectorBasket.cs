/*
 * Sits on each slot marker, placed there by Collector.SetUpBasket, and passes hover name, hover
 * text and use on to the owning collector for its slot index.
 */
using UnityEngine;

namespace RavenwoodRestorations.Collector;

public class CollectorBasket : MonoBehaviour, Hoverable, Interactable
{
	public Collector m_collector;

	public int m_slot;

	public string GetHoverName()
	{
		if (m_collector == null || !m_collector.HasSlot(m_slot))
		{
			return "";
		}
		return m_collector.GetSlotItemName(m_slot);
	}

	public float GetHoverOffset()
	{
		return 0f;
	}

	public string GetHoverText()
	{
		if (m_collector != null)
		{
			return m_collector.GetSlotHoverText(m_slot);
		}
		return "";
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		// Holding the use key is ignored.
		if (hold || m_collector == null)
		{
			return false;
		}
		return m_collector.CollectSlot(m_slot, user);
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}
}
