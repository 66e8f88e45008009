// Stand-in for Stonewards' game flow: GameManager, GameSceneType, LevelManager, GameEvents, InputManager with
// InputState and PlayerInputActions, BaseMenu, CraftManager and its menu.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public enum GameSceneType { Lobby, Level }

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public bool IsInitialized;
    public GameSceneType SceneType = GameSceneType.Lobby;
    public FirstPersonController LocalPlayer;

    private void Awake() => Instance = this;

    /// <summary>Loads a level: a new LevelManager, the scene type Level (the host's clients load it too).</summary>
    public void EnterLevel()
    {
        if (LevelManager.Instance != null) Destroy(LevelManager.Instance.gameObject);
        new GameObject("LevelManager").AddComponent<LevelManager>();
        SceneType = GameSceneType.Level;
        StonewardsLobby.SceneChanged();
    }

    /// <summary>Back to the lobby: the level is unloaded.</summary>
    public void LeaveLevel()
    {
        if (LevelManager.Instance != null) Destroy(LevelManager.Instance.gameObject);
        LevelManager.Instance = null;
        SceneType = GameSceneType.Lobby;
        StonewardsLobby.SceneChanged();
    }
}

public class LevelManager : MonoBehaviour
{
    public static LevelManager Instance;

    private void Awake() => Instance = this;
}

public static class GameEvents
{
    public static event Action<string, int> OnItemCollected;

    /// <summary>Raised when the local player picks items up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ItemCollected(string _ItemID, int _Count) => OnItemCollected?.Invoke(_ItemID, _Count);
}

public class InputManager : MonoBehaviour
{
    public enum InputState { None, MainMenu, Game, Dead, Chat, GeneralMenu, Pause }

    public static InputManager Instance;
    public static PlayerInputActions PlayerInputActions { get; } = new PlayerInputActions();

    public InputState CurrentInputState { get; private set; } = InputState.Game;

    private void Awake() => Instance = this;

    public void SetState(InputState _State, bool _Force = false)
    {
        if (_State == CurrentInputState && !_Force) return;
        CurrentInputState = _State;
        // Gameplay locks the cursor; every other state frees it.
        Cursor.lockState = _State == InputState.Game ? CursorLockMode.Locked : CursorLockMode.None;
    }
}

public class PlayerInputActions
{
    public readonly EmoteWheelActions EmoteWheel = new EmoteWheelActions();

    public class EmoteWheelActions
    {
        /// <summary>The gamepad stick that points the wheel.</summary>
        public readonly InputAction ControllerLook = new InputAction("ControllerLook", InputActionType.Value, "<Gamepad>/rightStick");
    }
}

/// <summary>A game menu: opening it puts input into its own state, closing it goes back to the state before.</summary>
public class BaseMenu : MonoBehaviour
{
    public InputManager.InputState InputState = InputManager.InputState.GeneralMenu;
    public InputManager.InputState previousState;
    public bool IsOpen { get; private set; }

    public virtual void Open() => HandleInput(true);
    public virtual void Close() => HandleInput(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void HandleInput(bool _Show)
    {
        if (_Show == IsOpen || InputManager.Instance == null) return;
        IsOpen = _Show;
        if (_Show)
        {
            previousState = InputManager.Instance.CurrentInputState;
            InputManager.Instance.SetState(InputState);
        }
        else InputManager.Instance.SetState(previousState);
    }
}

public class CraftMenu : BaseMenu { }

public class CraftManager : MonoBehaviour
{
    public static CraftManager Instance;
    public CraftMenu craftMenu;

    private void Awake() => Instance = this;
}
