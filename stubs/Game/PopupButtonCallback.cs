// Stand-in for the game's PopupButtonCallback (not the game): what a popup button does.
public delegate void PopupButtonCallback();
