/*
 * Stand-in for the game's own classes that the plug-in calls: the singleton base, the task manager
 * with its typing flag, the player's focus controller and the two lamp instancers, whose batches
 * hold one matrix per instanced lamp or bulb. Global namespace, as the game has them.
 */
using System.Collections.Generic;
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _instance;

    // The live instance, or null when there is none; a destroyed one reads as null.
    public static T I
    {
        get
        {
            if (_instance == null) _instance = FindAnyObjectByType<T>();
            return _instance;
        }
    }
}

public class TaskManager : MonoSingleton<TaskManager>
{
    /// <summary>
    /// Set while the player types, which blocks player input.
    /// </summary>
    public bool IsWriting;
}

public class PlayerFocusController : MonoBehaviour
{
    public bool IsFocus;
}

public class InstancedBatch
{
    public readonly List<Matrix4x4> Matrices = new List<Matrix4x4>();
    public int Count => Matrices.Count;
}

public class StreetLampInstancing : MonoBehaviour
{
    public Material ToonInstanceMat2;
    public InstancedBatch StreetLampBatches = new InstancedBatch();
}

public class DeckLightInstancing : MonoBehaviour
{
    public Material ToonInstanceMat2;
    public InstancedBatch DeckLightBatches = new InstancedBatch();
}
