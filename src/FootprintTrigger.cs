/*
 * Spawns short-lived footprint decals when a foot lands. A step event picks the foot transform,
 * and Footstep asks the game state what surface lies under it and whether an ash trail is active.
 * It then chooses a sand, snow or ash prefab and places it on the block's tilted top face, using a
 * rotation seeded from the block coordinate. Start must run first.
 */
using UnityEngine;

public class FootprintTrigger : MonoBehaviour {

    public GameObject footprefabl_sand;
    public GameObject footprefabr_sand;
    public GameObject footprefabl_snow;
    public GameObject footprefabr_snow;
    public GameObject footprefabl_ash;
    public GameObject footprefabr_ash;
    public GameObject leftfoot;
    public GameObject rightfoot;
    [HideInInspector] public GameObject footprintholder;
    Game level;

    public void RStepEvent()
    {
        Footstep(false);
    }
    public void LStepEvent()
    {
        Footstep(true);
    }

    public void Footstep(bool left)
    {
        Vector3 pos;
        Quaternion rot;
        if (left)
        {
            pos = leftfoot.transform.position;
            rot = leftfoot.transform.rotation;
        }
        else
        {
            pos = rightfoot.transform.position;
            rot = rightfoot.transform.rotation;
        }

        Coord disp;
        int targetmodelindex;
        Coord targetblock_tft = level.gamestate.player.pos + Direction.Down;
        // Block under the foot: x from the foot's x, y from the negated z minus one, and z kept
        // from the block below the player. Example: a foot at x 2.3, z 4.7 gives x 2, y -5.
        targetblock_tft = new Coord(Mathf.FloorToInt(pos.x), -Mathf.FloorToInt(pos.z) - 1, targetblock_tft.z);
        int footprinttype = level.gamestate.FootprintTypeAt(targetblock_tft, EnvironmentFader.global_target_tileset, out disp, out targetmodelindex);
        int footprinttype2 = level.gamestate.FootprintTypeAt(level.gamestate.player.pos + Direction.Down, EnvironmentFader.global_target_tileset, out disp, out targetmodelindex);

        bool isash = false;
        // While ashStepCount is positive, steps onto non-ash ground leave ash prints and use up
        // one count. At exactly 4 with oldAshStepCount zero, the print needs the player's own
        // block to be non-ash.
        if (footprinttype != 3 && level.gamestate.ashStepCount > 0)
        {
            if (level.gamestate.ashStepCount == 4)
            {
                if (level.gamestate.oldAshStepCount > 0)
                {
                    isash = true;
                }
                else
                {
                    isash = footprinttype2 != 3;
                }
            }
            else
            {
                isash = true;
            }
            level.gamestate.ashStepCount--;
        }

        if (!isash)
        {
            // Without ash, only sand (1) and snow (2) leave prints.
            if (footprinttype == 0 || footprinttype > 2)
            {
                return;
            }
        }

        // footprinttype: 0 - no footprint
        // 1 - sand
        // 2 - snow
        // 3 - ash

        GameObject footref;
        if (isash)
        {
            if (left)
            {
                footref = footprefabl_ash;
            }
            else
            {
                footref = footprefabr_ash;
            }
        }
        else if (footprinttype == 1)
        {
            if (left)
            {
                footref = footprefabl_sand;
            }
            else
            {
                footref = footprefabr_sand;
            }
        }
        else
        {
            if (left)
            {
                footref = footprefabl_snow;
            }
            else
            {
                footref = footprefabr_snow;
            }
        }

        // random block seed
        Random.seed = targetblock_tft.x - disp.x +
            1000 * (targetblock_tft.y - disp.y) +
            1000000 * (targetblock_tft.z - disp.z);

        // The seed makes a block's tilt and offset repeatable; it also resets Unity's shared
        // random state. Example: block (2,-5,1) with zero disp seeds 2 - 5000 + 1000000 = 995002.
        float maxrot = IslandMeshGen.RandomRotRange;
        Quaternion blockrot = Quaternion.Euler(Random.Range(-maxrot, maxrot),
                                               Random.Range(-maxrot, maxrot),
                                               Random.Range(-maxrot, maxrot));
        Vector3 footdisp = Random.insideUnitCircle * 0.1f;

        Vector3 blockpos = targetblock_tft.ToVector(false) + footdisp;

        Vector3 wrot = blockrot * Vector3.right;
        Vector3 urot = blockrot * Vector3.up;
        Vector3 vrot = blockrot * Vector3.forward;

        Vector3 cast_origin = (blockpos + urot / 2);

        // x: red
        // y: green
        // z: blue
        Debug.DrawRay(cast_origin, wrot, Color.red, 1f);
        Debug.DrawRay(cast_origin, urot, Color.green, 1f);
        Debug.DrawRay(cast_origin, vrot, Color.blue, 1f);

        Vector3 disp0 = pos - cast_origin;
        // Removing the component along urot drops the foot onto the plane through cast_origin
        // perpendicular to urot.
        Vector3 disp1 = disp0 - Vector3.Project(disp0, urot);
        Vector3 projectedplayerpos = cast_origin + disp1;
        Debug.DrawLine(cast_origin, projectedplayerpos, Color.cyan, 1f);

        Vector3 dir0 = (rot * Vector3.up);
        Vector3 vec0 = dir0 - Vector3.Project(dir0, urot);
        // The prefab's forward points along urot, and its up follows the foot's up direction
        // flattened onto that plane.
        Quaternion footrot = Quaternion.LookRotation(urot, vec0);

        GameObject footinstance;

        footinstance = Instantiate(footref, projectedplayerpos, footrot);
        // A non-negative index parents the print to that model so it moves with it. Either way it
        // is destroyed after one second.
        if (targetmodelindex >= 0)
        {
            GameObject accessparent = level.modeldict[targetmodelindex];
            footinstance.transform.parent = accessparent.transform;
        }
        else
        {
            footinstance.transform.parent = footprintholder.transform;
        }
        Destroy(footinstance, 1f);
    }

	// Use this for initialization
	void Start () {
        // Requires an object named "Level" with a Game component, which Footstep depends on.
        level = GameObject.Find("Level").GetComponent<Game>();
        footprintholder = new GameObject("footprintholder");
	}
}
