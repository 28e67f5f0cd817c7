/*
 * Keeps a scene-persistent object alive that forwards each frame's Update and OnGUI calls to the
 * plugin. Attach registers a scene-load hook once and creates the object, and after every scene
 * load the hook recreates it if it was destroyed. Quitting stops recreation, removes the hook and
 * shuts the plugin down.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HostEventsChat;

/// <summary>Immortal runtime which survives the BepInEx plugin GameObject.</summary>
public sealed class HostEventsRuntime : MonoBehaviour
{
    private static HostEventsRuntime instance;
    private static Plugin controller;
    private static bool subscribed;
    private static bool quitting;
    private Plugin owner;
    private bool tickLogged;
    private bool guiLogged;
    private bool panelLogged;
    private float nextError;

    public static void Attach(Plugin plugin)
    {
        controller = plugin;
        // The static flag stops repeated Attach calls from adding the scene handler twice.
        if (!subscribed)
        {
            SceneManager.sceneLoaded += RestoreAfterScene;
            subscribed = true;
        }
        EnsureRuntime();
    }

    private static void EnsureRuntime()
    {
        // Once quitting has begun no object is created, so a late scene load can't spawn one
        // during shutdown.
        if (quitting || controller == null) return;
        if (instance != null) return;
        var host = new GameObject("HostEvents.PersistentRuntime");
        DontDestroyOnLoad(host);
        instance = host.AddComponent<HostEventsRuntime>();
        instance.owner = controller;
        controller.LogInfo("RUNTIME_CREATED scene=" + host.scene.name);
    }

    private static void RestoreAfterScene(Scene scene, LoadSceneMode mode)
    {
        EnsureRuntime();
        controller?.LogInfo("RUNTIME_SCENE " + scene.name + " active=" + (instance != null && instance.gameObject.activeInHierarchy));
    }

    private void Update()
    {
        if (!tickLogged) { tickLogged = true; owner.LogInfo("RUNTIME_UPDATE active"); }
        // Update and OnGUI share one error timer, so at most one failure is logged per 10 s across
        // both. The exception is swallowed, so the next frame still runs.
        try { owner.RuntimeUpdate(); }
        catch (System.Exception ex) { if (Time.unscaledTime >= nextError) { nextError = Time.unscaledTime + 10f; owner.LogWarning("RUNTIME_UPDATE_FAILED " + ex); } }
    }

    private void OnGUI()
    {
        if (!guiLogged) { guiLogged = true; owner.LogInfo("RUNTIME_GUI active"); }
        try { owner.RuntimeOnGUI(); }
        catch (System.Exception ex) { if (Time.unscaledTime >= nextError) { nextError = Time.unscaledTime + 10f; owner.LogWarning("RUNTIME_GUI_FAILED " + ex); } }
    }

    internal static void RecordPanelVisible()
    {
        if (instance == null || instance.panelLogged) return;
        instance.panelLogged = true;
        instance.owner.LogInfo("PAUSE_PANEL_VISIBLE host=" + Plugin.IsHost);
    }

    private void OnApplicationQuit()
    {
        quitting = true;
        SceneManager.sceneLoaded -= RestoreAfterScene;
        subscribed = false;
        owner.Shutdown();
    }

    private void OnDestroy()
    {
        owner?.LogInfo("RUNTIME_DESTROYED quitting=" + quitting + "; scene hook retained=" + subscribed);
        // Clearing the field only when it still points to this object lets EnsureRuntime build a
        // replacement on the next scene load.
        if (instance == this) instance = null;
    }
}
