// Stand-in for the game's UIInputHandler (not the game): hands pointer events on its object to the
// callbacks that the owner (a grid, a view) sets.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onMiddleClick;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
        else m_onMiddleClick?.Invoke(this);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }

    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);

    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}
