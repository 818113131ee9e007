// Stand-in for the game's Utils (not the game): small helpers (distances, names, colours, child search).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }


    // A clone's name without the "(Clone)" the engine appends.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i).TrimEnd() : name;
    }

    public static Camera GetMainCamera() => GameCamera.instance ? GameCamera.instance.GetCamera() : null;

    // Where a world point shows on the screen (pixels, z the depth), through the camera's perspective.
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p)
    {
        Vector3 local = Quaternion.Inverse(camera.transform.rotation) * (p - camera.transform.position);
        float f = Screen.height * 0.5f / (float)System.Math.Tan(camera.fieldOfView * 0.5f * System.Math.PI / 180.0);
        float z = Mathf.Max(local.z, 0.0001f);
        return new Vector3(Screen.width * 0.5f + local.x / z * f, Screen.height * 0.5f + local.y / z * f, local.z);
    }

    public static Color Vec3ToColor(Vector3 c) => new Color(c.x, c.y, c.z);

    // "NoBuildCost" -> "No Build Cost".
    public static string CamelCaseToSpaces(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1])) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(aParent);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t != aParent && t.name == aName) return t;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
        }
        else
        {
            Queue<Transform> queue = new Queue<Transform>();
            queue.Enqueue(aParent);
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                if (t != aParent && t.name == aName) return t;
                for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
            }
        }
        return null;
    }

    // The LOD group draws no object that was taken out of it (the stand-in draws nothing anyway).
    public static void RemoveFromLodgroup(LODGroup lodGroup, GameObject go) { }
}
