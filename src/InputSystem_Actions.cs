using System;
using UnityEngine.InputSystem;

/// <summary>
/// The player's input actions, written by hand in the shape of the wrapper Unity generates from an
/// input-actions asset, but holding only the Player map and the three actions PlayerMovement reads:
/// Move (W A S D), Look (mouse delta) and Sprint (left Shift).
/// </summary>
public class InputSystem_Actions : IDisposable
{
    private readonly InputActionMap player = new InputActionMap("Player");

    public InputSystem_Actions()
    {
        InputAction move = player.AddAction("Move", InputActionType.Value);
        // The 2D vector composite normalizes its result, so W + D gives (0.71, 0.71), not (1, 1).
        move.AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w")
            .With("Down", "<Keyboard>/s")
            .With("Left", "<Keyboard>/a")
            .With("Right", "<Keyboard>/d");
        Player = new PlayerActions(player, move,
            player.AddAction("Look", InputActionType.Value, "<Mouse>/delta"),
            player.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift"));
    }

    /// <summary>The Player map's actions; they read nothing until <see cref="PlayerActions.Enable"/>.</summary>
    public PlayerActions Player { get; }

    /// <summary>Frees the map's input state; call after <see cref="PlayerActions.Disable"/>.</summary>
    public void Dispose() => player.Dispose();

    /// <summary>The Player map: its actions, and switching them all on and off together.</summary>
    public readonly struct PlayerActions
    {
        private readonly InputActionMap map;

        internal PlayerActions(InputActionMap map, InputAction move, InputAction look, InputAction sprint)
        {
            this.map = map;
            Move = move;
            Look = look;
            Sprint = sprint;
        }

        /// <summary>Walking direction, x = right, y = forward, length at most 1.</summary>
        public InputAction Move { get; }
        /// <summary>Mouse movement this frame, in pixels.</summary>
        public InputAction Look { get; }
        public InputAction Sprint { get; }

        public void Enable() => map.Enable();
        public void Disable() => map.Disable();
    }
}
