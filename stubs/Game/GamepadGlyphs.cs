// Stand-in for the game's GamepadGlyphs (not the game): which gamepad's button pictures to show.
public enum GamepadGlyphs { Auto, Xbox, PS, Switch }
