/// <summary>
/// A face direction of a block.
/// </summary>
public enum Direction
{
    None,
    Left,
    Right,
    Up,
    Down,
    Front,
    Back
}
