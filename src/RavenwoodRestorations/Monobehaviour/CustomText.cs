/*
 * Lets players edit a networked text label: interacting inside an accessible ward area opens a
 * 128-character prompt, SetText broadcasts the result by RPC to everybody, the owner stores it in
 * the ZDO, and every client updates the visible text.
 */
using TMPro;
using UnityEngine;

namespace RavenwoodRestorations.Monobehaviour;

public class CustomText : MonoBehaviour, Interactable, Hoverable, TextReceiver {
  private ZNetView _znv = null!;
  private TMP_Text _text = null!;

  private void Awake() {
    _znv = GetComponentInParent<ZNetView>();
    _text = GetComponent<TMP_Text>();

    if (!_znv.IsValid()) { return; }

    // The RPC name and ZDO key both include the transform name, so several labels under one
    // ZNetView keep separate text.
    _znv.Register<string>($"ChangeText_{transform.name}", ChangeText);
    _text.text = _znv.GetZDO().GetString($"Text{transform.name}");
  }

  private void ChangeText(long _, string text) {
    // Only the owner writes the ZDO so there is one persisted copy; every receiver still updates
    // its own display.
    if (_znv.IsOwner()) {
      _znv.GetZDO().Set($"Text{transform.name}", text);
    }

    _text.text = text;
  }

  public bool Interact(Humanoid user, bool hold, bool alt) {
    if (!PrivateArea.CheckAccess(transform.position)) { return false; }

    TextInput.instance.RequestText(this, "Enter Text", 128);
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

  public string GetHoverText() { return Localization.instance.Localize($"[<color=yellow><b>$KEY_Use</b></color>] Edit {transform.name}"); }

  public string GetHoverName() { return ""; }

  public float GetHoverOffset() { return 0; }

  public string GetText() { return _znv.GetZDO().GetString($"Text{transform.name}"); }

  public void SetText(string text) { _znv.InvokeRPC(ZNetView.Everybody, $"ChangeText_{transform.name}", text); }
}
