using System;
using System.IO;
using BepInEx;
using GameCreator.Runtime.Common;
using UnityEngine;
using Xunit;

// The stand-ins hold static state: one test at a time, and the plug-in is loaded once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OFSCompanionMod.Tests;

// Does the host's part: BepInEx loads the plug-in, the game makes its save manager and runs frames.
static class Game
{
    static readonly StringWriter Out = new();
    public static readonly SaveLoadManager Saves = new();

    static Game()
    {
        // A fresh folder per run keeps capture lines appended by earlier runs out of the tests.
        Paths.PluginPath = Path.Combine(Path.GetTempPath(), "ofs-tests-" + Guid.NewGuid().ToString("N"));
        // ManualLogSource writes to Console.Out, so every log line lands in Out.
        Console.SetOut(Out);
        new Plugin().Load();
        // This is set before the first frame so the runner subscribes to Saves. Tests must keep
        // this instance, because the runner never subscribes again.
        SaveLoadManager.Instance = Saves;
        Host.RunFrame();
    }

    public static string Dir => Path.Combine(Paths.PluginPath, "OFSCompanionMod");

    // What the plug-in logged while `act` ran.
    public static string Logged(Action act)
    {
        Out.GetStringBuilder().Clear();
        act();
        return Out.ToString();
    }

    public static void NewScene()
    {
        // The runner survives this because Plugin.Load marked it with DontDestroyOnLoad.
        Host.UnloadScene();
        T_ConveyorBelt.AllBelts.Clear();
        ComputerPropertyManager.Instance = null;
        T_Warehouse.Instance = null;
        UpgradeManager.Instance = null;
        LayerMask.Names.Clear();
    }

    public static T Spawn<T>(string name, float x = 0f, float z = 0f) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, z);
        // Every GameObject already has a Transform, so Spawn<Transform> returns that one instead
        // of adding another.
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    public static BoxCollider Box(string name, int layer, Vector3 center, Vector3 size)
    {
        var col = Spawn<BoxCollider>(name, center.x, center.z);
        col.gameObject.layer = layer;
        col.bounds = new Bounds(center, size);
        return col;
    }
}
