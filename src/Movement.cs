/// <summary>
/// One entity's move during the current tick. It is drawn from the entity's cell toward
/// pos + direction (translation, pivot) and from its facing toward `to` (rotation, pivot), and
/// takes effect when GameState.ContinueAutomatic ends the tick.
/// </summary>
public class Movement
{
    public enum MType
    {
        Idle,
        NoCanDo,
        WalkForward,
        ForwardPedal,
        Backpedal,
        TurnIn,
        TurnOut,
        TurnBackout,
        StrafeL,
        StrafeR,
        ClimbUp_Init,
        ClimbUp_Loop,
        ClimbUp_End1,
        ClimbUp_End2,
        ClimbDown_Init1,
        ClimbDown_Init2,
        ClimbDown_Loop,
        ClimbDown_End,
        Surprise_Chasm,
        Fall,
        Roll,
        Slide,
        Pivot,
        Sink,
        Carry
    }

    public Entity target;
    public MType mtype;
    public Direction direction = Direction.None;
    public Direction to = Direction.None;
    public bool translation;
    public bool rotation;
    public bool pivot;
    public int speed = 1;
    public float remaining = 1f;
    public int torsion;
    public bool left;

    public Movement(Entity target, MType mtype)
    {
        this.target = target;
        this.mtype = mtype;
    }

    /// <summary>
    /// True while none of the move has been used up yet.
    /// </summary>
    public bool Starting()
    {
        return remaining >= 1f / (1 << (speed - 1));
    }
}
