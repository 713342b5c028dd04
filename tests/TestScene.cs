using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in keeps one scene per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the stand-in's frame loop for tests and clears the scene between them.</summary>
public static class TestScene
{
    /// <summary>Runs frames of a fixed length (1/fps seconds) until the condition holds; false if it never did.</summary>
    public static bool RunUntil(Func<bool> condition, int maxFrames = 500, int fps = 50)
    {
        Time.captureFramerate = fps;
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            PlayerLoop.RunFrame();
        }
        return condition();
    }

    public static void Frames(int count, int fps = 50) => RunUntil(() => false, count, fps);

    public static void Clear()
    {
        var roots = new List<GameObject>();
        SceneManager.GetActiveScene().GetRootGameObjects(roots);
        foreach (GameObject root in roots) UnityEngine.Object.DestroyImmediate(root);
    }
}
