using Xunit;

// The puzzle rules through GameState and MetaGameState, input by input as Game drives them:
// ProcessInput, then ContinueAutomatic until nothing moves (GameTest's Press and Keys).
public class PuzzleTests : GameTest
{
    // A 5x5 floor (x 0..4, y 0..4, blocks at z -1) plus the given lines.
    static GameState Level(params string[] lines)
    {
        var text = new System.Text.StringBuilder();
        for (int x = 0; x < 5; x++)
            for (int y = 0; y < 5; y++)
                text.Append("blank " + x + " " + y + " -1 None\n");
        foreach (string l in lines) text.Append(l).Append('\n');
        return GameState.Load(text.ToString(), null, false);
    }

    static Entity SausageAt(GameState gs, int x, int y, int z)
    {
        return gs.EntAt(new Coord(x, y, z), false, false);
    }

    [Fact]
    public void BlockedWalkAndTurnsClaimNothing()
    {
        // The fork at (2,3) meets a block at (2,2): the walk is refused.
        var gs = Level("player 2 4 0 North ext=1", "blank 2 2 0 None", "blank 1 3 0 None");
        Assert.False(gs.ProcessInput(Direction.North));
        Assert.False(gs.Moving());
        Assert.Equal(Direction.North, gs.moveattempts[gs.player.id]);

        // Turning west sweeps the diagonal (1,3), a block: refused.
        Assert.False(gs.ProcessInput(Direction.West));
        Assert.Equal(Direction.North, gs.player.direction);

        // Turning east: the diagonal (3,3) is free, the side cell (3,4) holds a block, so the turn
        // backs out and the player faces north again.
        gs = Level("player 2 4 0 North ext=1", "blank 3 4 0 None");
        Assert.True(gs.ProcessInput(Direction.East));
        gs.ContinueAutomatic();
        Assert.Equal(Movement.MType.TurnBackout, gs.player.movement.mtype);
        gs.ContinueAutomatic();
        Assert.Equal(Direction.North, gs.player.direction);

        // Walking off the edge is refused with a surprise, and the player stays.
        gs = Level("player 2 0 0 North ext=1");
        Assert.True(gs.ProcessInput(Direction.North));
        Assert.Equal(Movement.MType.Surprise_Chasm, gs.player.movement.mtype);
        gs.ContinueAutomatic();
        Assert.Equal(new Coord(2, 0, 0), gs.player.pos);
    }

    [Fact]
    public void PushesPassThroughTwoSausagesRollingAcrossAndSlidingAlong()
    {
        // Two north-south sausages side by side, pushed east: both roll.
        var gs = Level("player 0 2 0 East ext=1", "sausage 2 1 0 South", "sausage 3 1 0 South");
        Assert.True(gs.ProcessInput(Direction.East));
        Assert.True(gs.anyrolls > 0);
        gs.ContinueAutomatic();
        Assert.Equal(1, SausageAt(gs, 3, 1, 0).rot);
        Assert.Equal(1, SausageAt(gs, 4, 2, 0).rot);
        Assert.Equal(new Coord(1, 2, 0), gs.player.pos);

        // A sausage rolled into one lying along the push makes it slide: its rot stays.
        gs = Level("player 0 2 0 East ext=1", "sausage 2 2 0 South", "sausage 3 3 0 East");
        gs.ProcessInput(Direction.East);
        Assert.True(gs.anyrolls > 0 && gs.anydrags > 0);
        gs.ContinueAutomatic();
        Assert.Equal(0, SausageAt(gs, 4, 3, 0).rot);
        Assert.Equal(new Coord(4, 3, 0), SausageAt(gs, 4, 3, 0).pos);

        // The line is blocked by a block beyond the last sausage: nothing moves.
        gs = Level("player 0 2 0 East ext=1", "sausage 2 1 0 South", "sausage 3 1 0 South", "blank 4 1 0 None");
        Assert.False(gs.ProcessInput(Direction.East));
        Assert.Equal(new Coord(0, 2, 0), gs.player.pos);
    }

    [Fact]
    public void FallsLandCookBurnAndTheSeaLoses()
    {
        // Rolled off a raised block, a sausage falls a cell and lands.
        var gs = Level("blank 2 2 0 None", "blank 3 2 0 None", "blank 2 3 0 None", "blank 3 3 0 None", "blank 2 4 0 None",
            "player 2 4 1 North ext=1", "sausage 2 2 1 East");
        gs.ProcessInput(Direction.North);
        gs.ContinueAutomatic();
        Assert.Equal(Movement.MType.Fall, SausageAt(gs, 2, 1, 1).movement.mtype);
        gs.ContinueAutomatic();
        Assert.True(gs.anylandings > 0);
        Assert.Single(gs.landingPuffs);
        Assert.False(gs.Moving());
        Assert.NotNull(SausageAt(gs, 2, 1, 0));

        // Rolling across three grill rows cooks the sides in turn, and the third roll burns one.
        gs = Level("grill 1 2 -1 None", "grill 2 2 -1 None", "grill 1 1 -1 None", "grill 2 1 -1 None",
            "grill 1 0 -1 None", "grill 2 0 -1 None", "blank 2 5 -1 None", "player 2 5 0 North ext=1", "sausage 1 3 0 East");
        Keys(gs, "UU");
        Assert.Equal(85, SausageAt(gs, 1, 1, 0).cookdata);
        Assert.True(gs.Won());
        Press(gs, Direction.North);
        Assert.NotEmpty(gs.smokes);
        Assert.Equal("A sausage is burnt", gs.Lost());
        Assert.False(gs.Won());
        Assert.False(gs.ProcessInput(Direction.South));

        // Pushed off the edge, a sausage falls into the sea: lost, with a splash.
        gs = Level("player 2 2 0 North ext=1", "sausage 1 0 0 East");
        Press(gs, Direction.North);
        Assert.True(gs.sausagelost);
        Assert.NotEmpty(gs.splashes);
        Assert.Equal("A sausage fell into the sea", gs.Lost());
    }

    [Fact]
    public void ForkPivotPullOutAndClimbCanBeBlocked()
    {
        // The fork sticks in the end of a sausage lying along the walk.
        var gs = Level("player 2 0 0 South ext=1", "sausage 2 2 0 South");
        Press(gs, Direction.South);
        Assert.True(gs.forksfx);
        Assert.Equal(SausageAt(gs, 2, 2, 0).id, gs.player.stuckto);
        Assert.False(gs.player.Extended());

        // A side input swings it round the player: east, it ends at (3,1)-(4,1).
        Press(gs, Direction.East);
        Assert.Equal(Direction.East, SausageAt(gs, 3, 1, 0).direction);
        Assert.Equal(new Coord(3, 1, 0), gs.fork.pos);

        // Swinging west needs (1,2) and (0,2): blocked at (0,2) it strafes if it can, else it is refused.
        gs = Level("player 2 0 0 South ext=1", "sausage 2 2 0 South", "blank 0 2 0 None");
        Press(gs, Direction.South);
        Assert.True(gs.ProcessInput(Direction.West));
        Assert.Equal(Movement.MType.StrafeR, gs.player.movement.mtype);
        gs = Level("player 2 0 0 South ext=1", "sausage 2 2 0 South", "blank 0 2 0 None", "blank 1 1 0 None");
        Press(gs, Direction.South);
        Assert.False(gs.ProcessInput(Direction.West));
        Assert.Equal(Direction.South, gs.player.direction);

        // Backing away over the edge: the pull-out is refused and the fork stays in.
        gs = Level("player 2 0 0 South stuck=2,1,0", "fork 2 1 0 South stuck=2,1,0", "sausage 2 1 0 South");
        Assert.True(gs.player.Laden());
        Assert.False(gs.ProcessInput(Direction.North));
        Assert.True(gs.player.Laden());

        // Backing away drags a free sausage; one on a grill cannot follow: the fork comes out.
        gs = Level("player 2 0 0 South ext=1", "sausage 2 2 0 South");
        Keys(gs, "DU");
        Assert.NotNull(SausageAt(gs, 2, 1, 0));
        gs = Level("player 2 0 0 South ext=1", "sausage 2 2 0 South", "grill 2 3 -1 None");
        Keys(gs, "DU");
        Assert.True(gs.unforksfx);
        Assert.True(gs.player.Extended());
        Assert.Null(gs.fork);

        // A ladder with a sausage on top cannot be climbed; without it, it can.
        gs = Level("player 2 3 0 North ext=1", "ladder 2 1 0 South", "sausage 2 1 1 East");
        Press(gs, Direction.North);
        Assert.False(gs.ProcessInput(Direction.North));
        gs = Level("player 2 3 0 North ext=1", "ladder 2 1 0 South");
        Keys(gs, "UU");
        Assert.Equal(new Coord(2, 1, 1), gs.player.pos);
        Keys(gs, "D");
        Assert.Equal(new Coord(2, 2, 0), gs.player.pos);
    }

    [Fact]
    public void UnsolvedIslandExitCompletesNothingAndTheSaveRoundTrips()
    {
        var meta = World();
        var gs = meta.gamestate;
        // Entered, then back onto the exit unsolved: nothing is completed.
        Keys(gs, "UU RRL");
        Assert.Equal(gs.exitPos, gs.player.pos);
        Assert.Empty(gs.levelcompleted);

        // The save text round-trips through GameState.Load (also without the world's levels).
        var snap = gs.TakeUndoSnapshot();
        Assert.True(GameState.Load(snap.text, meta, false).TakeUndoSnapshot() == snap);
        Assert.Equal(gs.exitPos, GameState.Load(snap.text, new MetaGameState(), false).exitPos);
    }
}
