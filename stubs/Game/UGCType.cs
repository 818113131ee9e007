// Stand-in for the game's UGCType (not the game): kinds of user-made text.
public enum UGCType { Text, CharacterName, ServerName, WorldName, Chat }
