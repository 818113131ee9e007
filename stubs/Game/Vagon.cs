// Stand-in for the game's Vagon (not the game): a cart. Not rebuilt: its physics.
using UnityEngine;

public class Vagon : MonoBehaviour { }
