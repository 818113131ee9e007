// Stand-in only (no engine type of this name): the one frame driver of the engine stand-in. The
// host example and the tests call Frames.Tick once per frame. A frame:
//   1. advances Time (frameCount, time, deltaTime, unscaled/realtime clocks) and InputState.updateCount;
//   2. Start on every active, enabled behaviour that has not started;
//   3. Update on every started, active, enabled behaviour;
//   4. resumes coroutines waiting on null / WaitForSeconds;
//   5. LateUpdate;
//   6. carries out the Destroy calls that are due;
//   7. resumes coroutines waiting on WaitForEndOfFrame, then the destroys they made;
//   8. clears the one-frame key edges (Input.Press/Release) and the mouse delta/scroll.
// Other stand-in-only hooks: Input.Press/Release/MoveMouse/Scroll/Type (keys, mouse, typed text),
// Screen.SetResolution (screen size), Application.isFocused (settable).
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine
{
    public static class Frames
    {
        public static void Tick(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            InputState.updateCount++;
            var all = MonoBehaviour.s_All;
            all.RemoveAll(b => b.m_Destroyed);
            var list = all.ToArray();
            foreach (var b in list)
            {
                if (b.m_Destroyed || b.m_Started || !b.m_EnableCalled || !b.isActiveAndEnabled) continue;
                b.m_Started = true;
                b.Send(MonoBehaviour.Msg.Start);
            }
            foreach (var b in list)
                if (b.m_Started && !b.m_Destroyed && b.m_EnableCalled && b.isActiveAndEnabled) b.Send(MonoBehaviour.Msg.Update);
            Coroutine.RunAfterUpdate();
            foreach (var b in list)
                if (b.m_Started && !b.m_Destroyed && b.m_EnableCalled && b.isActiveAndEnabled) b.Send(MonoBehaviour.Msg.LateUpdate);
            Object.ProcessPendingDestroys();
            Coroutine.RunEndOfFrame();
            Object.ProcessPendingDestroys();
            Input.EndFrame();
            Object.Compact();
        }
    }
}
