/*
 * Base MonoBehaviour for settings panels, with an assignable Action that stays null until
 * something sets it.
 */
using System;
using UnityEngine;

namespace Classes.Game.UI.PauseMenu.Settings
{
    public abstract class AGameSettings : MonoBehaviour
    {
        public Action needRestartCallback { get; set; }
    }
}
