// Stand-in for the game's InputLayout (not the game): the gamepad button layouts.
public enum InputLayout { Default, Alternative1, Alternative2 }
