// Stand-in for the game's Attack (not the game): what one swing of a weapon costs its wielder and how long it lasts.
public class Attack
{
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackDuration = 0.5f;
}
