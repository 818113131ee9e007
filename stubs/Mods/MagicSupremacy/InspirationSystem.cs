// Stand-in for Magic Supremacy's Magic_Supremacy.InspirationSystem (not the mod): Inspiration is
// gained over time while a tome is worn, point by point up to the tome's maximum; the controller
// on each player keeps the count and shows the mod's visual status effect while it is active.
using UnityEngine;

namespace Magic_Supremacy
{
    public static class InspirationSystem
    {
        const string VisualEffect = "SE_MS_Inspiration";

        public static int GetVisualStatusEffectNameHash() => VisualEffect.GetStableHashCode();

        public static float GetProgressPerPoint() => MagicSupremacyPlugin.ProgressPerPoint.Value;

        public class InspirationController : MonoBehaviour
        {
            Player _player;
            int _points;
            float _progress;
            StatusEffect _visual;

            void Awake() { _player = GetComponent<Player>(); }

            public bool IsActive()
            {
                foreach (ItemDrop.ItemData item in _player.GetInventory().GetAllItems())
                    if (item.m_equipped && CustomSlotSystem.IsCustomSlotItem(item)) return true;
                return false;
            }

            public int GetCurrentPoints() => _points;
            public int GetCurrentMaxPoints() => MagicSupremacyPlugin.MaxPoints.Value;
            public float GetCurrentProgress() => _progress;

            void Update()
            {
                bool on = IsActive();
                SEMan seman = _player.GetSEMan();
                if (on != seman.HaveStatusEffect(GetVisualStatusEffectNameHash()))
                {
                    if (on)
                    {
                        if (!_visual) { _visual = ScriptableObject.CreateInstance<StatusEffect>(); _visual.name = VisualEffect; _visual.m_name = "$ms_inspiration"; }
                        seman.AddStatusEffect(_visual);
                    }
                    else seman.RemoveStatusEffect(GetVisualStatusEffectNameHash());
                }
                if (!on) { _progress = 0f; return; }
                if (_points >= GetCurrentMaxPoints()) { _progress = 0f; return; }
                _progress += Time.deltaTime * MagicSupremacyPlugin.ProgressPerSecond.Value;
                float per = GetProgressPerPoint();
                while (_progress >= per && _points < GetCurrentMaxPoints()) { _progress -= per; _points++; }
            }
        }
    }
}
