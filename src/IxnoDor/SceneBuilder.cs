using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IxnoDor
{
/// <summary>
/// Builds a scene's object tree in code, where Unity loaded it from the scene file: the
/// controller script named after the scene, a camera, and for the playable scenes a player
/// and a sun.
/// </summary>
public static class SceneBuilder
{
    // One managed type per Unity MonoBehaviour, by name, so a scene's controller is found
    // by its type name.
    private static Type Script(string name) => _types.TryGetValue(name, out var t) ? t : null;
    /// <summary>
    /// A name shared by several MonoBehaviours maps to the first one reflection returns. Script
    /// returns null for an unknown name.
    /// </summary>
    private static readonly Dictionary<string, Type> _types =
        typeof(SceneBuilder).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(MonoBehaviour)))
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

    public static void Build(string scene)
    {
        // A scene opens with its own render settings, not whatever a previous scene set.
        RenderSettings.ResetToSceneDefaults();
        // Cleared before any object of the new scene is created.
        Bridge.ForgetSharedMaterials();
        var controller = Script(scene + "Controller");
        // In these three scenes a missing controller is silent. Elsewhere it is warned about
        // below.
        if (scene == "Splash" || scene == "StartMenu" || scene == "SpiritClassroom")
        {
            // The splash, the Start Menu and the Spirit Classroom need only their controller
            // and a camera.
            var root = new GameObject(scene + "Controller");
            if (controller != null) root.AddComponent(controller);
            Camera();
            return;
        }

        const float groundY = 1f;

        // The player.
        var player = new GameObject("Player") { tag = "Player" };
        player.transform.localPosition = new Vector3(0, groundY, 0);
        var cc = player.AddComponent<CharacterController>();   // defaults: height 2, radius 0.5, center 0
        cc.height = 2; cc.radius = 0.5f; cc.slopeLimit = 45; cc.stepOffset = 0.3f;
        cc.skinWidth = 0.08f; cc.minMoveDistance = 0.001f;
        // With the player at y 1, center y 1 and height 2, the capsule spans world y 1 to 3, so
        // its bottom rests at groundY.
        cc.center = new Vector3(0, 1f, 0);
        var pc = Script("PlayerController");
        if (pc != null) player.AddComponent(pc);

        // The camera, behind and above the player.
        var cam = Camera();
        // Parented without keeping world position, so the offset below is in the player's space:
        // world (0, 4, -5) at spawn.
        cam.transform.SetParent(player.transform, false);
        cam.transform.localPosition = new Vector3(0, 3f, -5f);
        // 0.2588 and 0.9659 are sin 15° and cos 15°, half of the 30° tilt.
        cam.transform.localRotation = new Quaternion(0.25881907f, 0f, 0f, 0.9659259f);  // x 30

        var sun = new GameObject("Sun");                // a directional light
        sun.transform.localRotation = new Quaternion(0.40821794f, -0.23456973f, 0.10938166f, 0.8754261f);
        var light = sun.AddComponent<Light>();
        light.type = LightType.Directional; light.color = Color.white;
        light.intensity = 1.1f; light.range = 10f; light.spotAngle = 30f;
        light.shadows = LightShadows.None;

        // The controller comes last, once the player, camera and sun exist.
        var ctl = new GameObject(scene + "Controller");
        if (controller != null) ctl.AddComponent(controller);
        else Debug.LogWarning("[SCENE] no controller script for " + scene);
    }

    private static GameObject Camera()
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        var cam = go.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.Color;
        cam.backgroundColor = new Color(0.035f, 0.02f, 0.028f);
        cam.nearClipPlane = 0.3f; cam.farClipPlane = 1000f; cam.fieldOfView = 60f;
        // The scene's single AudioListener sits on the camera, so in playable scenes hearing
        // follows the camera behind the player.
        go.AddComponent<AudioListener>();
        return go;
    }
}
}
