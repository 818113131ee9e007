// Stand-in for the game's ManageSavesMenu (not the game): the save manager of the main menu, with a
// worlds and a characters tab listing the saves (none are kept on disk by the stand-in, so the list
// stays empty) and its action buttons; Back closes it.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ManageSavesMenu : MonoBehaviour
{
    Button backButton;
    Button removeButton;
    Button moveButton;
    Button actionButton;
    TMP_Text storageUsed;
    RectTransform listRoot;
    TabHandler tabHandler;
    GameObject pleaseWait;

    void Awake()
    {
        RectTransform panel = GuiParts.Rect(transform, "Panel");
        GuiParts.Text(panel, "topic", "$menu_manage_saves");
        tabHandler = GuiParts.Add<TabHandler>(panel, "Tabs");
        tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = GuiParts.Button(tabHandler.transform, "Worlds", null) });
        tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = GuiParts.Button(tabHandler.transform, "Characters", null) });
        listRoot = GuiParts.Rect(panel, "List");
        storageUsed = GuiParts.Text(panel, "StorageUsed");
        pleaseWait = GuiParts.Node(panel, "PleaseWait", false);
        backButton = GuiParts.Button(panel, "Back", Close);
        removeButton = GuiParts.Button(panel, "Remove", null);
        moveButton = GuiParts.Button(panel, "Move", null);
        actionButton = GuiParts.Button(panel, "Action", null);
        removeButton.interactable = moveButton.interactable = actionButton.interactable = false;
    }

    public bool IsVisible() => gameObject.activeInHierarchy;

    void Close() => gameObject.SetActive(false);
}
