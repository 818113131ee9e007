// Stand-in for the game's Vector2i (not the game): an integer grid position.
public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x;
    public int y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int _x, int _y) { x = _x; y = _y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
