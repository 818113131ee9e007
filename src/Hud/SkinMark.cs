using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Marca os nossos proprios visuais.
    public sealed class SkinMark : MonoBehaviour
    {
    }
}
