/// <summary>
/// Where the stage 2 pursuer appears relative to where the player is looking (GameFlow).
/// </summary>
public enum ChaserSpawnSide
{
    /// <summary>In the look direction (0°).</summary>
    Ahead,
    /// <summary>To the right (90°).</summary>
    Right,
    /// <summary>Behind the player (180°).</summary>
    Behind,
    /// <summary>To the left (-90°).</summary>
    Left,
    /// <summary>Any angle, chosen anew for each spawn.</summary>
    Random
}
