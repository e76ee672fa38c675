// Stand-in for the game's customization panel (hair/beard/skin controls); written for this project.
// The stand-in world places none: the plug-in's panel then draws its own controls.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCustomizaton : MonoBehaviour
{
    public RectTransform m_rootPanel;
    public Button m_apply;
    public Button m_cancel;
    public Slider m_skinHue;
    public Slider m_hairTone;
    public TMP_Text m_selectedHair;
    public TMP_Text m_selectedBeard;
}
