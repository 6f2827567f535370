using UnityEngine;

/// <summary>
/// The prefabs the world instantiates, built the way Game and FootprintTrigger look into them.
/// </summary>
public static partial class Scenes
{
    // Every clip the player's Animation plays (AddPlayerAnims adds the reverse and slow copies).
    static readonly string[] playerclips = {
        "idle", "no", "look_l", "look_r", "look_l_static", "look_r_static",
        "walk_init_l", "walk_init_r", "walk_loop_l", "walk_loop_r", "walk_stop_l", "walk_stop_r",
        "backpedal_init_l", "backpedal_init_r", "backpedal_loop_l", "backpedal_loop_r",
        "backpedal_stop_l", "backpedal_stop_r",
        "forwardpedal_init_l", "forwardpedal_init_r", "forwardpedal_loop_l", "forwardpedal_loop_r",
        "turn_in_l", "turn_in_r", "turn_out_l", "turn_out_r", "strafe_l", "strafe_r",
        "climb_init_l", "climb_init_r", "climb_init_forward", "climb_loop_l", "climb_loop_r", "climb_loop_forward",
        "climb_off1_l", "climb_off1_r", "climb_off1_forward", "climb_off2_l", "climb_off2_r", "climb_off2_forward",
    };

    // A clip is as long as a tick's move at speed 1 (Game scales 0.8333 s to one tick).
    const float cliplength = 0.8333333f;

    static GameObject Prefab(GameObject go)
    {
        return Host.MakePrefab(go);
    }

    static GameObject PlayerPrefab()
    {
        var player = Obj("player");
        var model = Obj("Model", player);
        var anim = model.AddComponent<Animation>();
        foreach (string name in playerclips)
        {
            var clip = new AnimationClip();
            clip.name = name;
            clip.length = cliplength;
            // Walking sets a foot down once a clip: the left foot in the _l clips, the right in _r.
            // The blank clip does not move the feet, so a foot is where the body is: it is set
            // down late in the step, once in the new cell (half-way it is still on the cell's edge).
            if (name.StartsWith("walk_init_") || name.StartsWith("walk_loop_"))
            {
                var e = new AnimationEvent();
                e.functionName = name.EndsWith("_l") ? "LStepEvent" : "RStepEvent";
                e.time = cliplength * 0.9f;
                clip.AddEvent(e);
            }
            anim.AddClip(clip, name);
        }
        Particles("Breath", model);
        foreach (string hand in new[] { "Hand_L", "Hand_R", "Hand_L_nofork", "Hand_R_nofork", "Fork" })
        {
            Model(hand, model);
        }
        var feet = model.AddComponent<FootprintTrigger>();
        feet.leftfoot = Obj("Foot_L", model, new Vector3(-0.2f, -0.5f, 0));
        feet.rightfoot = Obj("Foot_R", model, new Vector3(0.2f, -0.5f, 0));
        feet.footprefabl_sand = Footprint("footprint_sand_l");
        feet.footprefabr_sand = Footprint("footprint_sand_r");
        feet.footprefabl_snow = Footprint("footprint_snow_l");
        feet.footprefabr_snow = Footprint("footprint_snow_r");
        feet.footprefabl_ash = Footprint("footprint_ash_l");
        feet.footprefabr_ash = Footprint("footprint_ash_r");

        var gs = player.AddComponent<GhostScript>();
        gs.ghostmodel = model;
        gs.particlesystems = new[] { Particles("Sparkles", player) };
        gs.trails = Inactive(Obj("Trails", player));
        return Prefab(player);
    }

    static GameObject Footprint(string name)
    {
        var go = Model(name, null);
        go.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor", new Color(1, 1, 1, 0.8f));
        go.AddComponent<FootprintFader>();
        return Prefab(go);
    }

    static GameObject SausagePrefab(string name)
    {
        var sausage = Obj(name);
        var cylinder = Model("zCylinder2", sausage, Mat(name));
        cylinder.AddComponent<SausagePaint>();
        Inactive(Particles("SpawnEffect", cylinder).gameObject);
        return Prefab(sausage);
    }

    static GameObject ForkPrefab()
    {
        var fork = Obj("fork");
        var prong = Obj("Prong", Obj("GameObject", fork));
        var anim = Model("Model", prong).AddComponent<Animation>();
        foreach (string name in new[] { "Default", "Twang" })
        {
            var clip = new AnimationClip();
            clip.name = name;
            clip.length = cliplength;
            anim.AddClip(clip, name);
        }
        return Prefab(fork);
    }

    static GameObject GhostPrefab()
    {
        var ghost = Obj("Ghost");
        var gs = ghost.AddComponent<GhostScript>();
        gs.ghostmodel = Model("GhostModel", ghost);
        gs.particlesystems = new[] { Particles("Wisps", ghost) };
        return Prefab(ghost);
    }

    static GameObject ModelPrefab(string name)
    {
        return Prefab(Model(name, null));
    }

    static GameObject ParticlePrefab(string name)
    {
        return Prefab(Particles(name, null).gameObject);
    }
}
