/*
 * Keeps the scene's main camera and a name-keyed set of secondary cameras, switches the active one
 * through SHCamera, and starts or stops the cinematics, camera follows and camera paths found
 * under three scene roots. Of the save hooks only PrepareToLoadGame does work: it destroys every
 * registered camera and reactivates the main one. AddConsoleCommands maps console commands onto
 * command objects that run through the CommandManager. Most of those handlers first take a
 * snapshot of the current SHCamera entity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System.Linq;
using DrateLix.Utilities;
using Newtonsoft.Json;
using DrateLix.Commands;
using DrateLix.Console;

public class CameraManager : ISaveData, IConsoleCommandProvider
{
    /// <summary>
    /// Returns the live dictionary, not a copy, so callers see and can change the same
    /// registrations that RegisterCamera and RemoveCamera use.
    /// </summary>
    public Dictionary<string, CameraItem> cameras => m_cameras;

    /// <summary>
    /// The main camera is held apart from m_cameras, so DestroyAllButMain never destroys it and
    /// ActivateCamera picks it by name.
    /// </summary>
    CameraItem m_main;
    GameObject m_cameraRoot;
    GameObject m_cinematicsRoot;
    GameObject m_trajectoriesRoot;

    /// <summary>
    /// Secondary cameras by name; each name can appear once, because Dictionary.Add throws
    /// ArgumentException on a duplicate key.
    /// </summary>
    Dictionary<string, CameraItem> m_cameras = new Dictionary<string, CameraItem>();
    public void Loaded(SaveData saveData)
    {
    }

    /// <summary>
    /// Looks up fixed scene paths, so the manager must be built after a scene with Cameras/Main
    /// Camera, Cinematics and Trajectories is loaded; Find returns null for a missing path, and the
    /// first line then throws on GetComponent.
    /// </summary>
    public CameraManager()
    {
        m_main = GameObject.Find("Cameras/Main Camera").GetComponent<CameraItem>();
        m_cameraRoot = GameObject.Find("Cameras");
        m_cinematicsRoot = GameObject.Find("Cinematics");
        m_trajectoriesRoot = GameObject.Find("Trajectories");
    }

    public void LoadGame(SaveData saveData)
    {
    }

    public void NewGame(GameSetup gameSetup)
    {
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    /// <summary>
    /// Clears the secondary cameras before a save is loaded, so cameras from the current session do
    /// not stay next to the loaded state.
    /// </summary>
    public void PrepareToLoadGame()
    {
        DestroyAllButMain();
    }

    public void SaveGame(SaveData saveData)
    {
    }

    /// <summary>
    /// The main camera is matched by its GameObject name first; any other name must be registered,
    /// because the dictionary indexer throws KeyNotFoundException for an unknown key.
    /// </summary>
    internal void ActivateCamera(string name)
    {
        CameraItem camera = null;
        if(name == m_main.name)
        {
            camera = m_main;
        }
        else
        {
            camera = m_cameras[name];
        }
        SHCamera.instance.Activate(camera);
    }

    public bool TryGetCamera(string cameraName, out Camera camera)
    {
        if (m_cameras.TryGetValue(cameraName, out CameraItem cameraItem))
        {
            camera = cameraItem.camera;
            return true;
        }
        camera = null;
        return false;
    }

    /// <summary>
    /// Builds a secondary camera from the global prefab, tags it SecondaryCamera, stores the
    /// movement entity on it, then registers it under the name and returns its Camera component.
    /// </summary>
    public Camera CreateCamera(string name, CameraMovement.CameraMovementEntity cameraEntity)
    {
        CameraItem cameraItem = UnityEngine.Object.Instantiate(Global.cameraPrefab);
        cameraItem.tag = "SecondaryCamera";
        cameraItem.entity = cameraEntity;
        cameraItem.name = name;
        // The entity pose is written to the transform before parenting; SetParent with
        // worldPositionStays false keeps those values as local values under the Cameras root
        // instead of converting them from world space.
        cameraEntity.ApplyToTransform(cameraItem.transform);
        cameraItem.transform.SetParent(m_cameraRoot.transform, false);
        // Activation is applied again to the item that is already active, not to the new camera;
        // the cca console command activates the new camera with a separate command.
        SHCamera.instance.Activate(SHCamera.activeItem);
        m_cameras.Add(name, cameraItem);
        return cameraItem.camera;
    }

    public bool HasCamera(string name)
    {
        return m_cameras.ContainsKey(name);
    }

    /// <summary>
    /// The name is removed first; if the removed item was the active one, activation moves to the
    /// main camera before the object is destroyed.
    /// </summary>
    public void RemoveCamera(string name)
    {
        m_cameras.TryGetValue(name, out CameraItem item);
        m_cameras.Remove(name);
        if (item == SHCamera.activeItem)
        {
            SHCamera.instance.Activate(m_main);
        }
        DestroyCamera(item);
    }

    /// <summary>
    /// Only records the name: unlike CreateCamera it does not instantiate, parent or change
    /// activation. Items registered here are still destroyed by DestroyAllButMain, because that
    /// method walks the whole dictionary.
    /// </summary>
    public void RegisterCamera(string name, CameraItem cameraItem)
    {
        m_cameras.Add(name, cameraItem);
    }

    /// <summary>
    /// Drops the name without destroying the object or changing the active camera.
    /// </summary>
    public void UnregisterCamera(string name)
    {
        m_cameras.Remove(name);
    }

    /// <summary>
    /// Calls Action on each ICinematic under the Cinematics root, the root's own components
    /// included; GetComponentsInChildren without includeInactive skips components on inactive
    /// objects.
    /// </summary>
    public void StartCinematics()
    {
        foreach(var cinematic in m_cinematicsRoot.GetComponentsInChildren<ICinematic>())
        {
            cinematic.Action();    
        }
    }

    /// <summary>
    /// Calls Cut on the same set of components that StartCinematics calls Action on.
    /// </summary>
    public void StopCinematics()
    {
        foreach (var cinematic in m_cinematicsRoot.GetComponentsInChildren<ICinematic>())
        {
            cinematic.Cut();
        }
    }

    /// <summary>
    /// A non-positive duration becomes 1000 seconds: StartFollows(0) plays each follow for 1000
    /// seconds and StartFollows(5) for 5.
    /// </summary>
    public void StartFollows(float secs)
    {
        foreach(var item in m_cameraRoot.GetComponentsInChildren<CameraFollow>())
        {
            item.Play(secs > 0 ? secs : 1000);
        }
    }

    public void StopFollows()
    {
        foreach (var item in m_cameraRoot.GetComponentsInChildren<CameraFollow>())
        {
            item.Stop(false);
        }
    }

    /// <summary>
    /// Only paths that have a selected camera are played, and secs is passed through unchanged,
    /// zero included.
    /// </summary>
    public void StartPaths(float secs)
    {
        foreach (var item in m_trajectoriesRoot.GetComponentsInChildren<CPC_CameraPath>())
        {
            if (item.selectedCamera != null)
            {
                item.PlayPathLonger(secs);
            }
        }
    }

    /// <summary>
    /// Only paths that report playing get StopPath; idle paths are left alone.
    /// </summary>
    public void StopPaths()
    {
        foreach (var item in m_trajectoriesRoot.GetComponentsInChildren<CPC_CameraPath>())
        {
            if (item.IsPlaying())
            {
                item.StopPath();
            }
        }
    }

    private void DestroyCamera(CameraItem item)
    {
        UnityEngine.Object.Destroy(item.gameObject);
    }

    /// <summary>
    /// Object.Destroy is deferred until after the current Update loop. The dictionary is cleared
    /// after the loop because removing entries while enumerating it would throw
    /// InvalidOperationException.
    /// </summary>
    void DestroyAllButMain()
    {
        foreach (var item in m_cameras)
        {
            DestroyCamera(item.Value);
        }
        m_cameras.Clear();
        SHCamera.instance.Activate(m_main);
    }
    
    /// <summary>
    /// Each handler builds a command object and hands it to commandManager.ExecuteCommand instead
    /// of changing cameras directly. Handlers that call GetEntityCopy capture the SHCamera entity
    /// at the moment the command is typed, so the command carries the pose that was current then.
    /// </summary>
    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        interpreter.AddGroup("Cameras");
        interpreter.AddCommand<string>("cam_create", (arg1) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            var createCameraCommand = new CameraCreateCommand(cameraEntity, arg1);
            commandManager.ExecuteCommand(createCameraCommand);
        }, "creates a camera with the name");
        // Create runs before activate, so the name passed to activation refers to the camera just
        // created from the snapshot.
        interpreter.AddCommand<string>("cca", (arg1) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            var createCameraCommand = new CameraCreateCommand(cameraEntity, arg1);
            commandManager.ExecuteCommand(createCameraCommand);
            var activateCommand = new CameraActivateCommand(arg1);
            commandManager.ExecuteCommand(activateCommand);
        }, "creates a camera and activate it with the name");
        interpreter.AddCommand<string>("cam_activate", (arg1) =>
        {
            var activateCommand = new CameraActivateCommand(arg1);
            commandManager.ExecuteCommand(activateCommand);
        }, "switch active camera");
        interpreter.AddCommand<string>("cam_remove", (arg1) =>
        {
            var removeCommand = new CameraRemoveCommand(arg1);
            commandManager.ExecuteCommand(removeCommand);
        }, "remove camera");
        // The current pose is first applied to the active camera, as cam_apply does, and recording
        // starts after that.
        interpreter.AddCommand<string>("cam_start_rec", (arg1) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            var applyEntityCommand = new CameraApplyEntityCommand(cameraEntity);
            commandManager.ExecuteCommand(applyEntityCommand);
            var startRecordingCommand = new CameraStartRecordingCommand(arg1);
            commandManager.ExecuteCommand(startRecordingCommand);
        }, "start recordind video from camera");
        interpreter.AddCommand<string>("cam_stop_rec", (arg1) =>
        {
            var stopRecordingCommand = new CameraStopRecordingCommand(arg1);
            commandManager.ExecuteCommand(stopRecordingCommand);
        }, "stop recordind video from camera");
        // This no-argument overload applies the current pose and passes 0 seconds; the float
        // overload below skips the apply step and passes the given seconds.
        interpreter.AddCommand("cam_all_start_rec", () =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            var applyEntityCommand = new CameraApplyEntityCommand(cameraEntity);
            commandManager.ExecuteCommand(applyEntityCommand);
            var startRecordingCommand = new AllCamerasStartRecordingCommand(0);
            commandManager.ExecuteCommand(startRecordingCommand);
        }, "start recordind video from all cameras");
        interpreter.AddCommand<float>("cam_all_start_rec", (secs) =>
        {
            var startRecordingCommand = new AllCamerasStartRecordingCommand(secs);
            commandManager.ExecuteCommand(startRecordingCommand);
        }, "start recordind video from all cameras");
        interpreter.AddCommand("cam_all_stop_rec", () =>
        {
            var stopRecordingCommand = new AllCamerasStopRecordingCommand();
            commandManager.ExecuteCommand(stopRecordingCommand);
        }, "stop recordind video from all cameras");
        interpreter.AddCommand("cam_apply", () =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            var applyEntityCommand = new CameraApplyEntityCommand(cameraEntity);
            commandManager.ExecuteCommand(applyEntityCommand);
        }, "Apply camera position to active camera");
        // CameraItem.debug is a static flag, so one change covers every camera item, and it does
        // not go through the command manager.
        interpreter.AddCommand("cam_debug_on", () =>
        {
            CameraItem.debug = true;
        }, "Enable debug mode for cameras");
        interpreter.AddCommand("cam_debug_off", () =>
        {
            CameraItem.debug = false;
        }, "Disable debug mode for cameras");
        //Trajectory extensions
        interpreter.AddCommand<string, string>("cs", (cam, trj) =>
        {
            // Each trajectory command builds SetupTrajectoryCameraCommand from a camera name, a
            // trajectory name, a follow id, a target id, the pose snapshot and two flags. The
            // variants differ only in which slots get arguments; the other slots get 0 or
            // string.Empty. Each name ending in '!' is the same call with the first flag set to
            // true, and only cs and cs! set the second flag.
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trj, 0,0, cameraEntity, false, true));
        }, "cs <cam, trj> setup a cam with a trajectory shaking");
        interpreter.AddCommand<string, string>("cs!", (cam, trj) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trj, 0, 0, cameraEntity, true, true));
        }, "cs! <cam, trj> cs but starts immediately");
        interpreter.AddCommand<string, ulong>("cf", (cam, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, string.Empty, id, 0, cameraEntity, false, false));
        }, "cf <cam, id> setup a cam with a trajectory following an object with an id");
        interpreter.AddCommand<string, ulong>("cf!", (cam, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, string.Empty, id, 0, cameraEntity, true, false));
        }, "cf! <cam, id> cf but starts immediately");
        interpreter.AddCommand<string>("scf", (cam) =>
        {
            // Stopping needs only the camera name, so no pose is captured.
            commandManager.ExecuteCommand(new StopTrajectoryCameraCommand(cam));
        }, "scf <cam> stop following");

        interpreter.AddCommand<string, ulong>("ct", (cam, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, string.Empty, 0, id, cameraEntity, false, false));
        }, "ct <cam, id> setup a cam with a trajectory following an object with an id");
        interpreter.AddCommand<string, ulong>("ct!", (cam, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, string.Empty, 0, id, cameraEntity, true, false));
        }, "ct! <cam, id> ct but starts moving");
        interpreter.AddCommand<string, ulong, ulong>("ctf", (cam, followId, targetId) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, string.Empty, followId, targetId, cameraEntity, false, false));
        }, "ctf <cam, followId, targetId> setup a cam with a following an object with an id");
        interpreter.AddCommand<string, ulong, ulong>("ctf!", (cam, followId, targetId) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, string.Empty, followId, targetId, cameraEntity, true, false));
        }, "ctf! <cam, followId, targetId> ctf but starts moving");

        interpreter.AddCommand<string, string>("ca", (cam, trajectoryName) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, 0,0, cameraEntity, false, false));
        }, "ca <cam, trj> setup a cam with a trajectory following an object with an id");
        interpreter.AddCommand<string, string>("ca!", (cam, trajectoryName) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, 0, 0, cameraEntity, true, false));
        }, "ca <cam, trj> setup a cam with a trajectory starts immediately");
        interpreter.AddCommand<string, string, ulong>("caf", (cam, trajectoryName, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, id, 0, cameraEntity, false, false));
        }, "caf <cam, trj, id> setup a cam with a trajectory following an object with an id");
        interpreter.AddCommand<string, string, ulong>("caf!", (cam, trajectoryName, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, id, 0, cameraEntity, true, false));
        }, "caf! <cam, trj, id> caf but immediately starts moving");
        interpreter.AddCommand<string, string, ulong>("cat", (cam, trajectoryName, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, 0, id, cameraEntity, false, false));
        }, "cat <cam, trj, id> setup a cam with a trajectory looking at an object with an id");
        interpreter.AddCommand<string, string, ulong>("cat!", (cam, trajectoryName, id) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, 0, id, cameraEntity, true, false));
        }, "cat! <cam, trj, id> cat but immediately starts moving");
        interpreter.AddCommand<string, string, ulong, ulong>("catf", (cam, trajectoryName, followId, targetId) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, followId, targetId, cameraEntity, false, false));
        }, "catf <cam, trj, followId, targetId> setup a cam with traj follow object while looking at another" );
        interpreter.AddCommand<string, string, ulong, ulong>("catf!", (cam, trajectoryName, followId, targetId) =>
        {
            var cameraEntity = SHCamera.instance.GetEntityCopy();
            commandManager.ExecuteCommand(new SetupTrajectoryCameraCommand(cam, trajectoryName, followId, targetId, cameraEntity, true, false));
        }, "catf! <cam, trj, followId, targetId> catf but immediately starts moving");

        interpreter.AddCommand<float>("action", (seconds) =>
        {
            // The extra true is what separates action from cam_all_start_rec; action! passes a
            // third true, which its help text ties to unpausing the game.
            commandManager.ExecuteCommand(new AllCamerasStartRecordingCommand(seconds,true));
        }, "action <duration>: start all cameras and all trajectories for duration");
        interpreter.AddCommand("action", () =>
        {
            commandManager.ExecuteCommand(new AllCamerasStartRecordingCommand(0, true));
        }, "start all cameras and all trajectories");
        interpreter.AddCommand<float>("action!", (seconds) =>
        {
            commandManager.ExecuteCommand(new AllCamerasStartRecordingCommand(seconds, true, true));
        }, "action <duration>: start all cameras and all trajectories for duration + unpause the game");
        interpreter.AddCommand("action!", () =>
        {
            commandManager.ExecuteCommand(new AllCamerasStartRecordingCommand(0, true, true));
        }, "start all cameras and all trajectories + unpause game");
        interpreter.AddCommand("cut!", () =>
        {
            // cut! passes true where cam_all_stop_rec passes nothing, matching the extra flag that
            // action passes.
            commandManager.ExecuteCommand(new AllCamerasStopRecordingCommand(true));
        }, "stop all cameras and trajectories");
        interpreter.AddCommand<string>("loadp", (prefabName) =>
        {
            // The name is appended to the Resources folder Prefabs/Cinematics/, and the instance
            // is parented under the Cinematics root so that StartCinematics and StopCinematics
            // find its ICinematic components.
            var prefab = ResourceLoader.Load("Prefabs/Cinematics/" + prefabName) as GameObject;
            UnityEngine.Object.Instantiate(prefab, m_cinematicsRoot.transform);
        }, "loadp <prefab_name> load prefab with specified name from folder Assets/Resources/Prefabs/Cinematics");
    }

}
