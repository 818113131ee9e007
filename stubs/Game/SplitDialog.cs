// Stand-in for the game's SplitDialog (not the game): the "how many" slider shown when a stack is
// split; OK hands the slider value to the caller, Cancel closes it.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public Image m_splitIcon;
    Action<int> m_onOk;
    Action m_onCancel;

    public bool IsActive => gameObject.activeInHierarchy;

    public float SliderValue
    {
        get => m_splitSlider.value;
        set { m_splitSlider.value = value; m_splitAmount.text = (int)m_splitSlider.value + "/" + (int)m_splitSlider.maxValue; }
    }

    void Awake()
    {
        m_splitIcon = GuiParts.Add<Image>(transform, "icon");
        m_splitAmount = GuiParts.Text(transform, "amount");
        m_splitSlider = GuiParts.Add<Slider>(transform, "Slider");
        m_splitSlider.wholeNumbers = true;
        m_splitSlider.onValueChanged.AddListener(v => SliderValue = v);
        GuiParts.Button(transform, "ok", SplitOk);
        GuiParts.Button(transform, "cancel", SplitCancel);
    }

    internal void Setup(ItemDrop.ItemData item, Action<int> onOk, Action onCancel)
    {
        m_onOk = onOk;
        m_onCancel = onCancel;
        gameObject.SetActive(true);
        m_splitIcon.sprite = item.GetIcon();
        m_splitSlider.minValue = 1f;
        m_splitSlider.maxValue = item.m_stack;
        SliderValue = Mathf.CeilToInt(item.m_stack / 2f);
    }

    internal void SplitOk()
    {
        gameObject.SetActive(false);
        m_onOk?.Invoke((int)SliderValue);
    }

    internal void SplitCancel()
    {
        gameObject.SetActive(false);
        m_onCancel?.Invoke();
    }
}
