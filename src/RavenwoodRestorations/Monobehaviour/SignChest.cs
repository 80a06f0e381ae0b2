/*
 * Shows one networked string on two TMP labels of a chest; SetText sends it by RPC to everybody,
 * the owner persists it under the ZDO key "Text", and each client copies it onto both labels.
 */
using TMPro;
using UnityEngine;

namespace RavenwoodRestorations.Monobehaviour;

public class SignChest : MonoBehaviour, TextReceiver {

  public ZNetView _znv = null!;
  private readonly TMP_Text[] _texts = new TMP_Text[2];

  public string Text {
    get => _znv.GetZDO().GetString("Text");
    set => _znv.GetZDO().Set("Text", value);
  }

  private void Awake() {
    _znv = GetComponent<ZNetView>();
    if (!_znv.IsValid()) { return; }

    // Both label paths must exist under the chest, or Awake fails before registering the RPC.
    _texts[0] = transform.Find("Canvas/t1").GetComponent<TMP_Text>();
    _texts[1] = transform.Find("Canvas/t2").GetComponent<TMP_Text>();

    _znv.Register<string>("Ravenwood_SetText",
      RPC_SetText);

    string txt = Text;
    _texts[0].text = txt;
    _texts[1].text = txt;

  }
  private void RPC_SetText(long sender, string text) {
    // Non-owners only refresh the labels, leaving the ZDO to the owner.
    if (_znv.IsOwner()) { Text = text; }
    _texts[0].text = text;
    _texts[1].text = text;
  }
  public string GetText() { return Text; }

  public void SetText(string text) {
    _znv.InvokeRPC(ZNetView.Everybody, "Ravenwood_SetText", text);
  }
}
