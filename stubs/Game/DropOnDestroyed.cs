// Stand-in for the game's DropOnDestroyed (not the game): the drop table of a destructible thing.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}
