/*
 * Runs an opt-in, in-game test of the farming implements and writes its findings and screenshots
 * to a folder. TryStart reads the FARM_SELFTEST variable and the -savedir argument, then adds the
 * component. Start hooks the engine log and launches Run, which waits for the title screen, enters
 * a dedicated server (JOIN) or a fresh local world (WORLD), and then either dumps game data
 * (RESEARCH) or plays the implement scenes. Every step runs inside Safe, so a throw counts as one
 * failure, and Check adds PASS and FAIL lines to the shared _report list, which Flush rewrites to
 * report.txt between scenes. Scenes must set the meadow fields _flat, _flat2 and _flatDir through
 * FindFlat before the plough, drill, reaper, bag and staff scenes read them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using FarmingTools.Core;
using FarmingTools.Gameplay;
using FarmingTools.Visual;

namespace FarmingTools.Dev
{
    /// <summary>
    /// Opt-in self test for the implements: starts only when FARM_SELFTEST names a folder to
    /// write its report and the screenshots to. It logs a throw-away character into a new world
    /// or a dedicated server, runs the plough, the drill, the reaper, the seed bag and the staff
    /// on flat meadows and checks what they leave in the game.
    /// </summary>
    public class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Called with the GameObject that should carry the test. It returns quietly when
        /// FARM_SELFTEST is unset or empty. It logs an error and adds nothing when no -savedir
        /// argument with a value is found. So the component exists only when both a report folder
        /// and a save folder are given.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            // The variable's value is both the switch and the output folder; it becomes _out for
            // every report and screenshot written later.
            string dir = Environment.GetEnvironmentVariable("FARM_SELFTEST");
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }

            // Keeps the game ticking while its window is not focused, so an unattended run does
            // not pause between frames.
            Application.runInBackground = true;
            bool redirected = false;
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end because every "-savedir" needs a following
            // value. For example, with args {"game", "-savedir", "D:/t"} the match is at i = 1 and
            // args[2] is used. With several pairs, each one sets the save path again, so the last
            // pair wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
                {
                    // A scratch folder for the character and world saves.
                    Directory.CreateDirectory(args[i + 1]);
                    Utils.SetSaveDataPath(args[i + 1]);
                    redirected = true;
                }
            }

            // Never start it where it would write characters the player wanted to keep. With
            // FARM_SELFTEST_JOIN it connects to a dedicated server instead of a world.
            if (!redirected)
            {
                FarmingToolsPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }

            // AddComponent runs the new component's Awake at once but its Start only on a later
            // frame, so _out is already set when Start creates the folder.
            host.AddComponent<SelfTest>()._out = dir;
        }

        /// <summary>
        /// One growing list for the whole run: PASS and FAIL lines, scene notes, captured errors
        /// and research dumps. Nothing is ever removed, so each Flush writes everything so far.
        /// </summary>
        private readonly List<string> _report = new List<string>();
        private string _out;
        /// <summary>
        /// _pass is changed only by Check. _fail is changed by Check and by Safe when a step
        /// throws. Run prints both in the final RESULT line.
        /// </summary>
        private int _pass;
        private int _fail;
        /// <summary>
        /// _flat and _flatDir are set by the first FindFlat in Scenes, and _flat2 by the second.
        /// The scenes build their fields relative to these, so they stay zero until Scenes has
        /// searched.
        /// </summary>
        private Vector3 _flat;
        private Vector3 _flat2;
        private Vector3 _flatDir;

        /// <summary>
        /// Only the exact text "1" switches a flag on. An unset variable, "true" or "yes" all read
        /// as off. For example, FARM_SELFTEST_WORLD=1 makes Flag("WORLD") true.
        /// </summary>
        private static bool Flag(string name)
        {
            return (Environment.GetEnvironmentVariable("FARM_SELFTEST_" + name) ?? "") == "1";
        }

        /// <summary>
        /// Turns an unset variable into an empty string, so callers only need string.IsNullOrEmpty
        /// to test for absence.
        /// </summary>
        private static string Var(string name)
        {
            return Environment.GetEnvironmentVariable("FARM_SELFTEST_" + name) ?? "";
        }

        /// <summary>
        /// The log handler is attached before the run starts, so errors raised by any step of the
        /// run end up in the report.
        /// </summary>
        private void Start()
        {
            Directory.CreateDirectory(_out);
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Keeps only exceptions and errors, each with its stack trace; warnings and plain messages
        /// are dropped. These lines count neither as pass nor as fail; they only appear in the
        /// report.
        /// </summary>
        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
            {
                _report.Add($"[{type}] {condition}\n{stackTrace}");
            }
        }

        /// <summary>
        /// Drives the whole test: it waits, enters the game, runs one branch of steps, writes the
        /// result, and quits the application.
        /// </summary>
        private IEnumerator Run()
        {
            // The title screen has to be up before ZNet.SetServer may be called.
            float timeout = Time.realtimeSinceStartup + 600f;
            // The loop ends when both instances exist or when 600 seconds of real time have
            // passed. Either way the run goes on; without a title screen, EnterWorld or
            // EnterServer notes it and stops.
            while ((FejdStartup.instance == null || ObjectDB.instance == null)
                   && Time.realtimeSinceStartup < timeout)
            {
                yield return null;
            }

            // Real-time waits are used here because they do not depend on the game's time scale.
            yield return new WaitForSecondsRealtime(4f);

            // JOIN is tested first, so when both JOIN and WORLD are set, only the server path
            // runs. With neither set, no scenes run, and the report holds only captured errors and
            // the RESULT line.
            string join = Var("JOIN");
            if (!string.IsNullOrEmpty(join))
            {
                yield return StartCoroutine(Safe(EnterServer(join)));
                // The scenes start only if entering actually produced a local player; a spawn
                // timeout skips them and goes straight to the result.
                if (Player.m_localPlayer != null)
                {
                    yield return StartCoroutine(Safe(Multiplayer()));
                }
            }
            else if (Flag("WORLD"))
            {
                yield return StartCoroutine(Safe(EnterWorld()));
                if (Player.m_localPlayer != null)
                {
                    yield return StartCoroutine(Safe(WorldTest()));
                }
            }

            // The counts cover every Check call plus one extra failure for each step that threw
            // inside Safe.
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();

            // The handler is detached before the pause and the quit, so later log messages are no
            // longer added to the report.
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Steps the inner enumerator by hand because C# forbids a yield return inside a try block
        /// that has a catch. Only MoveNext and Current run inside the try; each yielded value is
        /// handed on to Unity unchanged. Only exceptions thrown by the inner enumerator's own code
        /// while it is stepped are caught here.
        /// </summary>
        private IEnumerator Safe(IEnumerator inner)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext())
                    {
                        // The inner step ended normally, so the wrapper ends too, without touching
                        // any counter.
                        yield break;
                    }

                    current = inner.Current;
                }
                catch (Exception e)
                {
                    // A step that throws must not end the whole run: the report is the test.
                    _report.Add("step failed: " + e);
                    // However many checks the step had left, the throw counts as one failure, and
                    // the rest of that step is skipped.
                    _fail++;
                    yield break;
                }

                yield return current;
            }
        }

        /// <summary>
        /// Rewrites report.txt in full each time, not by appending. Calling it between scenes
        /// leaves an up-to-date report on disk even if the game stops later in the run.
        /// </summary>
        private void Flush()
        {
            Directory.CreateDirectory(_out);
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        /// <summary>
        /// Each call adds one line and raises exactly one of the two counters. The text after PASS
        /// or FAIL is the claim being checked, often with the measured value in brackets.
        /// </summary>
        private void Check(bool ok, string what)
        {
            if (ok)
            {
                _pass++;
            }
            else
            {
                _fail++;
            }

            _report.Add((ok ? "PASS " : "FAIL ") + what);
        }

        // ---------------------------------------------------------------------------

        /// <summary>
        /// Creates a throw-away world and a throw-away character (the test folder can be
        /// thrown away afterwards) and lands on a fresh game, the way the main-menu flow does.
        /// </summary>
        private IEnumerator EnterWorld()
        {
            // Without the title-screen object, no world can be set up, so the step ends with a
            // note and no failure.
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null)
            {
                _report.Add("world: no FejdStartup");
                yield break;
            }

            // The character is saved under the file name "farmtester" in the redirected save
            // folder, then selected by that same name.
            PlayerProfile profile = new PlayerProfile("farmtester", FileHelpers.FileSource.Local);
            profile.SetName("Farmer");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("farmtester", FileHelpers.FileSource.Local);

            // The world gets a fixed name and a fixed seed string. Its metadata is saved before
            // the server is started with it.
            World world = new World("FarmTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Local };
            world.SaveWorldFWLData(DateTime.Now);

            fejd.m_world = world;
            fejd.m_startingWorld = true;
            // This process becomes the server for the new world; TransitionToMainScene then loads
            // the game scene in the same way the menu's start button leads there.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fejd.TransitionToMainScene();
            _report.Add($"world: loading {world.m_name} seed {world.m_seedName}");

            // Waits until a player exists, the net scene exists and the player is not teleporting,
            // for at most 300 seconds of real time. The same loop in EnterServer allows 240
            // seconds.
            float timeout = Time.realtimeSinceStartup + 300f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null
                                                 || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup < timeout)
            {
                yield return null;
            }

            // A timeout with no player leaves Player.m_localPlayer null, which makes Run skip the
            // scenes.
            if (Player.m_localPlayer == null)
            {
                _report.Add("world: player never spawned");
                yield break;
            }

            // A further six seconds after spawning, before the spawn position is logged and the
            // scenes begin.
            yield return new WaitForSecondsRealtime(6f);
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// Logs into an already running dedicated server with a throw-away character, the same
        /// flow as the join menu.
        /// </summary>
        private IEnumerator EnterServer(string address)
        {
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null)
            {
                _report.Add("join: no FejdStartup");
                yield break;
            }

            // The joining character uses its own file name, "farmmp", so the server path never
            // overwrites the character of the world path.
            PlayerProfile profile = new PlayerProfile("farmmp", FileHelpers.FileSource.Local);
            profile.SetName("FarmerMP");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("farmmp", FileHelpers.FileSource.Local);

            // The address is the raw FARM_SELFTEST_JOIN text, passed on as a dedicated-server join
            // target.
            fejd.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
            fejd.JoinServer();
            _report.Add("join: connecting to " + address);

            float timeout = Time.realtimeSinceStartup + 240f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null
                                                 || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup < timeout)
            {
                yield return null;
            }

            if (Player.m_localPlayer == null)
            {
                _report.Add("join: player never spawned");
                yield break;
            }

            yield return new WaitForSecondsRealtime(8f);
            // Records whether this process is the server and how many peers it sees, so the report
            // shows that it really joined as a client.
            _report.Add($"join: spawned at {Player.m_localPlayer.transform.position}, " +
                        $"server {ZNet.instance.IsServer()}, peers {ZNet.instance.GetPeers().Count}");
        }

        /// <summary>
        /// The scenes on the machine that connected.
        /// </summary>
        private IEnumerator Multiplayer()
        {
            // Runs the client-side scenes inside their own Safe wrapper, so a throw there counts
            // as one failure of its own.
            yield return StartCoroutine(Safe(MpScenes()));
        }

        private IEnumerator WorldTest()
        {
            // RESEARCH swaps the scenes for the data dump; in one run, only one of the two is
            // done.
            if (Flag("RESEARCH"))
            {
                yield return StartCoroutine(Safe(Research()));
            }
            else
            {
                yield return StartCoroutine(Safe(Scenes()));
            }
        }

        /// <summary>
        /// Puts the throw-away character on the ground at a spot, at rest.
        /// </summary>
        private static void Stand(Player p, Vector3 at)
        {
            // Sets the height from the ground under the spot plus 0.1 m, whatever height was
            // passed in. Both the transform and the rigidbody position are set so that the two
            // agree, and the velocity is cleared so no earlier fall carries on.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Moves the throw-away character across the world and waits until the terrain is
        /// there, so the scenes stand on ground the way the player does.
        /// </summary>
        private IEnumerator Travel(Player p, Vector3 at)
        {
            // Teleports to 2 m above the target, then waits until the teleport is over and the
            // zone is loaded, for at most 90 seconds. After three more seconds, Stand puts the
            // character down exactly at ground height.
            p.TeleportTo(at + Vector3.up * 2f, p.transform.rotation, true);
            float limit = Time.realtimeSinceStartup + 90f;
            while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at))
                   && Time.realtimeSinceStartup < limit)
            {
                yield return null;
            }

            yield return new WaitForSecondsRealtime(3f);
            Stand(p, at);
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Removes what the scenes are about to set down or grow around, so they are tested
        /// as they are tested in the game rather than among trees.
        /// </summary>
        private void ClearArea(Vector3 c, float r)
        {
            int cleared = 0;
            // Scans every networked object in the scene and skips invalid ones, the player, and
            // anything more than r metres away in the horizontal plane. Height is ignored, so
            // objects above or below the spot count as inside the radius.
            foreach (ZNetView nz in UnityEngine.Object.FindObjectsByType<ZNetView>(
                         FindObjectsSortMode.None))
            {
                if (nz == null || !nz.IsValid() || nz.GetComponent<Player>() != null
                    || Utils.DistanceXZ(nz.transform.position, c) > r)
                {
                    continue;
                }

                // Removes trees, logs, destructibles, mineable rocks, pickables and untamed
                // creatures. Tamed creatures and all other objects stay. The number removed goes
                // into the report.
                if (nz.GetComponent<TreeBase>() != null || nz.GetComponent<TreeLog>() != null
                    || nz.GetComponent<Destructible>() != null || nz.GetComponent<MineRock>() != null
                    || nz.GetComponent<MineRock5>() != null || nz.GetComponent<Pickable>() != null
                    || (nz.GetComponent<Character>() != null && !nz.GetComponent<Character>().IsTamed()))
                {
                    nz.Destroy();
                    cleared++;
                }
            }

            _report.Add("scene: cleared " + cleared + " objects");
        }

        /// <summary>Looks at a target from a bearing, slightly from above.</summary>
        private static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // The camera stands dist metres from the target at the given compass bearing and
            // height metres above it, looking back at the target. For example, with the target at
            // the origin, bearing 90, dist 5 and height 2, the camera stands at (5, 2, 0) looking
            // down at the target.
            Vector3 from = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
            return new Pose(from, Quaternion.LookRotation(target - from));
        }

        /// <summary>
        /// Photographs what the main camera sees from a given place, with the game camera and
        /// the hud turned off so the model stands alone.
        /// </summary>
        private IEnumerator MainShot(string name, Pose pose)
        {
            // Without a main camera nothing is changed, and the step only leaves a note.
            Camera cam = Utils.GetMainCamera();
            GameCamera gc = GameCamera.instance;
            if (cam == null)
            {
                _report.Add("mainshot: no camera");
                yield break;
            }

            // The game camera script is switched off so it does not move the camera back to the
            // player while the picture is taken.
            if (gc != null)
            {
                gc.enabled = false;
            }

            if (Hud.instance != null)
            {
                Hud.instance.m_userHidden = true;
            }

            cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
            // The field of view is set to 50 for every picture, so the framing does not depend on
            // the player's settings; the old value is restored at the end.
            float fov = cam.fieldOfView;
            cam.fieldOfView = 50f;
            // Two frames and then the end of a frame pass before capturing, so the moved camera
            // has rendered at least once.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();

            Directory.CreateDirectory(_out);
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            // Two more frames pass before the camera and the hud are handed back, so the capture
            // is taken from the posed view. Some callers start MainShot without waiting for it, so
            // it then runs alongside a walk.
            yield return null;
            yield return null;

            cam.fieldOfView = fov;
            if (gc != null)
            {
                gc.enabled = true;
            }

            if (Hud.instance != null)
            {
                Hud.instance.m_userHidden = false;
            }
        }

        /// <summary>
        /// Saves the game view to the test folder and waits for the file to be written.
        /// </summary>
        private IEnumerator Shot(string name)
        {
            // Unlike MainShot, this keeps the game camera and the hud as they are, so the picture
            // shows what the player sees, interface included.
            yield return new WaitForEndOfFrame();
            Directory.CreateDirectory(_out);
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        private static string Flat(string s)
        {
            return s == null ? "null" : s.Replace('\n', '|');
        }

        /// <summary>The combined bounds of the enabled renderers of an object, particles left out.</summary>
        private static Bounds RendererBounds(GameObject go)
        {
            Bounds b = new Bounds();
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled)
                {
                    continue;
                }

                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(r.bounds);
                }
            }

            return b;
        }

        /// <summary>
        /// The seed bag and the cultivator: with the bag worn, one planting sets a block of three
        /// by three, each extra plant costs its seed, and the cultivator's ghost shows the extra
        /// places while the tool is held.
        /// </summary>
        private IEnumerator BagScene(Player p)
        {
            // The field lies 6 m toward -X from the second meadow: 10 m by 10 m, laid out along
            // +Z. StaffScene places its own field 7 m toward +X, so the two scenes do not overlap.
            Vector3 c = _flat2 - Vector3.right * 6f;
            MakeField(c, Vector3.forward, 10f, 10f);
            yield return new WaitForSeconds(1.5f);

            Inventory inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 30);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("ft_seedbag"), 1);
            ItemDrop.ItemData bag = inv.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ft_seedbag");
            // A Utility item is worn in the belt slot. The null equip effect means wearing the bag
            // grants no status effect.
            Check(bag != null && bag.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                  && bag.m_shared.m_equipStatusEffect == null,
                "bag: the seed bag is a belt item without the strength of Megingjord");

            GameObject saplingPrefab = ZNetScene.instance.GetPrefab("sapling_carrot");
            Piece sapling = saplingPrefab.GetComponent<Piece>();
            // For each planting, the plants within a radius are counted before and after, and only
            // the difference is checked, so plants already nearby do not disturb the count.
            Vector3 spot = c + new Vector3(-2.5f, 0f, -2f);
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            int alone0 = PlantsNear(spot, 2f).Count;
            p.PlacePiece(sapling, spot, Quaternion.identity, false, false);
            yield return new WaitForSeconds(0.5f);
            Check(PlantsNear(spot, 2f).Count - alone0 == 1,
                "bag: without the bag the cultivator plants one");

            p.EquipItem(bag, true);
            yield return new WaitForSeconds(0.5f);
            Check(SeedBag.Worn(p), "bag: worn on the belt");

            Vector3 spot2 = c + new Vector3(1.5f, 0f, 1.5f);
            spot2.y = ZoneSystem.instance.GetGroundHeight(spot2);
            // The seed count before planting. Nine plants are expected and the seed count should
            // fall by eight, so the check does not count the ninth plant as a seed the bag spent.
            int seeds0 = inv.CountItems("$item_carrotseeds");
            int before = PlantsNear(spot2, 2.5f).Count;
            p.PlacePiece(sapling, spot2, Quaternion.Euler(0f, 30f, 0f), false, false);
            yield return new WaitForSeconds(0.6f);
            List<Plant> sown = PlantsNear(spot2, 2.5f);
            int seeds1 = inv.CountItems("$item_carrotseeds");
            // The pitch is the spacing that CropRoom derives for carrots. Every gap check in the
            // file allows 0.02 m below it, for small drifts in position.
            float pitch = CropRoom.Pitch(Crops.BySeed("CarrotSeeds").Spacing);
            _report.Add($"bag: {sown.Count - before} plants, seeds {seeds0} -> {seeds1}, " +
                        $"min gap {MinGap(sown):0.00} (pitch {pitch:0.00})");
            Check(sown.Count - before == 9,
                $"bag: with the bag one planting sets three by three ({sown.Count - before})");
            Check(seeds0 - seeds1 == 8,
                $"bag: each of the eight more costs its seed ({seeds0 - seeds1}; the cultivator takes the middle one)");
            Check(MinGap(sown) >= pitch - 0.02f, "bag: the block keeps the room every plant needs");

            // A second block struck straight after: only the places with room are sown.
            Vector3 spot3 = spot2 + Quaternion.Euler(0f, 30f, 0f) * new Vector3(pitch * 2.2f, 0f, 0f);
            spot3.y = ZoneSystem.instance.GetGroundHeight(spot3);
            // The count radius grows to 6 m around the first block, so it takes in both blocks and
            // the check measures only what the second planting added.
            int before2 = PlantsNear(spot2, 6f).Count;
            p.PlacePiece(sapling, spot3, Quaternion.Euler(0f, 30f, 0f), false, false);
            yield return new WaitForSeconds(0.6f);
            int placedHere = PlantsNear(spot2, 6f).Count - before2;
            Check(placedHere < 9 && placedHere >= 4,
                $"bag: next to a block only the places with room are sown ({placedHere} of 9)");
            Check(MinGap(PlantsNear(spot2, 6f)) >= pitch - 0.02f,
                "bag: no two plants of both blocks too close");

            // The tool of the hand draws the places the bag would set, before anything is struck.
            ItemDrop.ItemData cult = inv.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Cultivator");
            p.EquipItem(cult, true);
            yield return new WaitForSeconds(0.5f);
            // The character stands just in front of the field and looks slightly right and steeply
            // down, so the cultivator's ghost lands on cultivated ground.
            Stand(p, c + new Vector3(-1f, 0f, -3.5f));
            p.SetLookDir(new Vector3(0.2f, -0.6f, 1f).normalized);
            p.UpdateEyeRotation();
            bool selected = p.SetSelectedPiece(sapling);
            yield return new WaitForSeconds(0.6f);
            // The value -1 marks "no ghost at all", so the report can tell a missing ghost apart
            // from a ghost that shows no extra places (0).
            int marks = -1;
            if (p.m_placementGhost != null)
            {
                marks = 0;
                // The extra places are counted as child transforms named ft_bag_preview anywhere
                // under the ghost; eight are expected, for the ring of a three-by-three block.
                foreach (Transform t in p.m_placementGhost.GetComponentsInChildren<Transform>())
                {
                    if (t.name == "ft_bag_preview")
                    {
                        marks++;
                    }
                }
            }

            Check(selected && marks == 8, $"bag: the cultivator's ghost shows the eight more places ({marks})");
            yield return StartCoroutine(Shot("bag_ghost"));
            if (p.m_placementGhost != null)
            {
                // From above, the way the new spots show where they stand.
                yield return StartCoroutine(MainShot("bag_ghost_top",
                    Look(p.m_placementGhost.transform.position, 200f, 3.2f, 2.6f)));
            }

            p.UnequipItem(cult, true);
            yield return new WaitForSeconds(0.3f);

            // The sown blocks from above, without the tool in hand.
            yield return StartCoroutine(MainShot("bag_blocks", Look(spot2, 200f, 4.5f, 3f)));

            // Worn, turned away from the camera: the pouch at the hip.
            p.SetLookDir(Vector3.right);
            p.UpdateEyeRotation();
            yield return new WaitForSeconds(0.5f);
            // The pouch sits at the hip joint, at the size of the bag.
            Transform hips = Utils.FindChild(p.transform, "Hips");
            Transform pouchTf = p.GetComponentsInChildren<HipPouch>()
                .Select(h => h.transform).FirstOrDefault();
            _report.Add($"bag: hips bone scale {hips?.lossyScale}, pouch at " +
                        $"{(pouchTf != null ? p.transform.InverseTransformPoint(pouchTf.position).ToString("F2") : "none")} " +
                        $"(player space), size {pouchTf?.lossyScale.x:0.00}");
            // The pouch's world scale must lie strictly between 0.5 and 1.2. A pouch that
            // inherited a very large or very small bone scale falls outside that range.
            Check(pouchTf != null && pouchTf.lossyScale.x > 0.5f && pouchTf.lossyScale.x < 1.2f,
                "bag: the pouch hangs at the hip, at its own size");
            // The character faces +X, which is yaw 90. Bearing 160 puts the camera 70 degrees off
            // its facing, at the front side; bearing -20 puts it 110 degrees off to the other
            // side, behind it.
            yield return StartCoroutine(MainShot("bag_worn",
                Look(p.transform.position + Vector3.up * 1f, Yaw(Vector3.right) + 70f, 1.8f, 0.15f)));
            // From behind, the way the game's camera looks at the player most of the time.
            yield return StartCoroutine(MainShot("bag_worn_back",
                Look(p.transform.position + Vector3.up * 1f, Yaw(Vector3.right) - 110f, 1.8f, 0.15f)));

            p.UnequipItem(bag, true);
        }

        /// <summary>
        /// Starts a staff cast, retrying until the attack starts or the time runs out.
        /// </summary>
        private IEnumerator Cast(Player p, bool secondary)
        {
            // Retries StartAttack every 0.2 s for at most 4 s of game time, because an attack
            // cannot start while another action is still running. The report line records whether
            // it started, with the attack state and eitr at that moment.
            float until = Time.time + 4f;
            bool started = false;
            while (!started && Time.time < until)
            {
                started = p.StartAttack(null, secondary);
                if (!started)
                {
                    yield return new WaitForSeconds(0.2f);
                }
            }

            _report.Add($"staff: {(secondary ? "secondary" : "primary")} cast started {started} " +
                        $"(in attack {p.InAttack()}, minor {p.InMinorAction()}, eitr {p.GetEitr():0})");
        }

        private IEnumerator StaffScene(Player p)
        {
            // The field centre lies 7 m toward +X from the second meadow. The cultivated rectangle
            // is 7 m along X by 4 m, centred 2.5 m toward +Z, so it sits under the carrot row.
            Vector3 flatC = _flat2 + Vector3.right * 7f;
            flatC.y = ZoneSystem.instance.GetGroundHeight(flatC);
            MakeField(flatC + Vector3.forward * 2.5f, Vector3.right, 7f, 4f);
            yield return new WaitForSeconds(1.5f);

            // Ripe carrots in a row, berry bushes, a mushroom and a flower to pick, stones, flint
            // and royal jelly to leave, and a mushroom out of reach.
            List<Pickable> carrots = new List<Pickable>();
            GameObject carrotPrefab = ZNetScene.instance.GetPrefab("Pickable_Carrot");
            // Half-metre offsets stay exact in floating point, so this makes six carrots at -2.5,
            // -1.5, -0.5, 0.5, 1.5 and 2.5 m.
            for (float dx = -2.5f; dx <= 2.5f; dx += 1f)
            {
                Vector3 at = flatC + new Vector3(dx, 0f, 2.5f);
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                carrots.Add(UnityEngine.Object.Instantiate(carrotPrefab, at, Quaternion.identity)
                    .GetComponent<Pickable>());
            }

            // Places a prefab on the ground at an offset from the field centre and returns its
            // Pickable component.
            Pickable Spawn(string prefab, Vector3 off)
            {
                Vector3 at = flatC + off;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at,
                    Quaternion.identity).GetComponent<Pickable>();
            }

            Pickable raspberry = Spawn("RaspberryBush", new Vector3(-3f, 0f, -2.5f));
            Pickable blueberry = Spawn("BlueberryBush", new Vector3(3f, 0f, -2.5f));
            Pickable mushroom = Spawn("Pickable_Mushroom", new Vector3(0f, 0f, -3.5f));
            Pickable dandelion = Spawn("Pickable_Dandelion", new Vector3(-1.5f, 0f, -4f));
            Pickable stone = Spawn("Pickable_Stone", new Vector3(1.5f, 0f, -1.5f));
            Pickable flint = Spawn("Pickable_Flint", new Vector3(-1.5f, 0f, -1.5f));
            Pickable jelly = Spawn("Pickable_RoyalJelly", new Vector3(2f, 0f, 1f));
            // At 16 m from the centre, this mushroom should lie beyond the staff's reach; the
            // radius actually used is logged further down.
            Pickable far = Spawn("Pickable_Mushroom", new Vector3(16f, 0f, 0f));
            yield return new WaitForSeconds(1f);

            Inventory inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("ft_staffofplenty"), 1);
            ItemDrop.ItemData staff = inv.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ft_staffofplenty");
            Check(staff != null && staff.m_shared.m_attack.m_attackEitr > 0f && staff.HaveSecondaryAttack(),
                "staff: the staff exists with two casts that cost eitr");

            // Eitr food, so there is eitr to cast with.
            foreach (string food in new[] { "YggdrasilPorridge", "SeekerAspic", "MagicallyStuffedShroom" })
            {
                GameObject fp = ObjectDB.instance.GetItemPrefab(food);
                if (fp != null)
                {
                    // Each food that exists is eaten from a copy of its prefab's item data, with
                    // the drop prefab set, so the prefab's own data is left as it is. A missing
                    // food is skipped without a note.
                    ItemDrop.ItemData f = fp.GetComponent<ItemDrop>().m_itemData.Clone();
                    f.m_dropPrefab = fp;
                    p.EatFood(f);
                }
            }

            // A full eitr bar before the first cast.
            p.AddEitr(999f);

            Stand(p, flatC);
            p.SetLookDir(Vector3.forward);
            p.UpdateEyeRotation();
            p.EquipItem(staff, true);

            // The staff in hand and ready before the first cast.
            float until = Time.time + 6f;
            while ((p.GetCurrentWeapon() != staff || p.InMinorAction()) && Time.time < until)
            {
                yield return null;
            }

            _report.Add($"staff: in hand {p.GetCurrentWeapon()?.m_dropPrefab?.name}, " +
                        $"minor action {p.InMinorAction()}, can move {p.CanMove()}");

            int carrots0 = inv.CountItems("$item_carrot");
            int raspberries0 = inv.CountItems("$item_raspberries");
            int blueberries0 = inv.CountItems("$item_blueberries");
            int mushrooms0 = inv.CountItems("$item_mushroomcommon");
            int dandelions0 = inv.CountItems("$item_dandelion");
            float eitr0 = p.GetEitr();
            _report.Add($"staff: eitr {eitr0:0} of {p.GetMaxEitr():0}, radius {StaffOfPlenty.Radius(p):0.0}");

            // The controller is switched off so real input cannot interfere while the casts run;
            // it is switched back on near the end of the scene.
            PlayerController pc = p.GetComponent<PlayerController>();
            if (pc != null)
            {
                pc.enabled = false;
            }

            yield return StartCoroutine(Cast(p, false));
            yield return new WaitForSeconds(0.45f);
            _report.Add($"staff: 0.45 s after the cast in attack {p.InAttack()}, eitr {p.GetEitr():0}");
            // The photograph is taken 0.45 s into the cast, from bearing 160, 6.5 m away and 2.2 m
            // up, so the effect is still playing.
            yield return StartCoroutine(MainShot("staff_cast",
                Look(flatC + Vector3.up * 0.8f, 160f, 6.5f, 2.2f)));
            yield return new WaitForSeconds(2.5f);

            int carrots1 = inv.CountItems("$item_carrot") - carrots0;
            _report.Add($"staff: carrots +{carrots1}, raspberries +{inv.CountItems("$item_raspberries") - raspberries0}, " +
                        $"blueberries +{inv.CountItems("$item_blueberries") - blueberries0}, " +
                        $"mushrooms +{inv.CountItems("$item_mushroomcommon") - mushrooms0}, " +
                        $"dandelions +{inv.CountItems("$item_dandelion") - dandelions0}, eitr {eitr0:0} -> {p.GetEitr():0}");
            // A carrot counts as harvested when its object is gone or it can no longer be picked.
            // The pack must also hold at least one carrot for each of the six.
            Check(carrots.All(x => x == null || !x.CanBePicked()) && carrots1 >= carrots.Count,
                $"staff: every ripe carrot around is harvested into the pack ({carrots1} of {carrots.Count})");
            Check(!raspberry.CanBePicked() && !blueberry.CanBePicked()
                  && inv.CountItems("$item_raspberries") > raspberries0
                  && inv.CountItems("$item_blueberries") > blueberries0,
                "staff: raspberry and blueberry bushes give their berries");
            Check(!mushroom.CanBePicked() && !dandelion.CanBePicked(),
                "staff: mushrooms and flowers are picked");
            // Stones, flint and royal jelly are pickables too, so they must still be pickable
            // after the cast.
            Check(stone.CanBePicked() && flint.CanBePicked() && jelly.CanBePicked(),
                "staff: stones, flint and royal jelly stay where they are");
            Check(far.CanBePicked(), "staff: a mushroom out of reach stays");
            // The cast must have taken at least 80% of the configured eitr cost. For example, with
            // a cost of 30, eitr must end more than 24 below its starting value.
            Check(p.GetEitr() < eitr0 - Cfg.StaffEitr.Value * 0.8f,
                $"staff: the cast costs eitr ({eitr0:0} -> {p.GetEitr():0})");

            // The second cast sows the cultivated field around from the seed in the pack.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 40);
            // The second cast is made from the middle of the cultivated rectangle, with eitr
            // refilled and 40 seeds in the pack.
            Stand(p, flatC + Vector3.forward * 2.5f);
            yield return new WaitForSeconds(1.5f);
            p.AddEitr(999f);
            int seeds0 = inv.CountItems("$item_carrotseeds");
            int planted0 = PlantsNear(flatC, 9f).Count;
            yield return StartCoroutine(Cast(p, true));
            yield return new WaitForSeconds(3f);
            // `placed` counts every new plant within 9 m, while `field` keeps only the carrot
            // saplings. The check needs at least 10 new plants, and exactly one seed spent for
            // each.
            int placed = PlantsNear(flatC, 9f).Count - planted0;
            var field = PlantsNear(flatC, 9f).Where(pl => Utils.GetPrefabName(pl.gameObject) == "sapling_carrot").ToList();
            _report.Add($"staff sow: {placed} sown, seeds {seeds0} -> {inv.CountItems("$item_carrotseeds")}, " +
                        $"min gap {MinGap(field):0.00}");
            Check(placed >= 10 && seeds0 - inv.CountItems("$item_carrotseeds") == placed,
                $"staff: the second cast sows the field around from the pack ({placed})");
            // Each sown sapling must stand where Crops.SoilGood accepts the ground under it.
            Check(field.All(pl => Crops.SoilGood(Heightmap.FindHeightmap(pl.transform.position), pl.transform.position)),
                "staff: only on the cultivated soil");
            Check(MinGap(field) >= CropRoom.Pitch(Crops.BySeed("CarrotSeeds").Spacing) - 0.02f,
                "staff: sown with the room every plant needs");
            yield return StartCoroutine(MainShot("staff_sown",
                Look(flatC + Vector3.forward * 2.5f, 180f, 6f, 4f)));

            if (pc != null)
            {
                pc.enabled = true;
            }

            p.UnequipItem(staff, true);
        }

        /// <summary>
        /// Renders the model of each of the mod's own items with Jotunn's render manager and
        /// saves it as a PNG, each model looked at from the angle given for it.
        /// </summary>
        private IEnumerator Renders()
        {
            // Each case gives the prefab, the name of the child to render, the file name, and the
            // view rotation. A case whose child is not found is noted and skipped.
            var cases = new[]
            {
                ("ft_plough", "ft_plough_model", "plough", Quaternion.Euler(-20f, 125f, 0f)),
                ("ft_seeddrill", "ft_seeddrill_model", "drill", Quaternion.Euler(-20f, 140f, 0f)),
                ("ft_reaper", "ft_reaper_model", "reaper", Quaternion.Euler(-20f, 140f, 0f)),
                ("ft_seedbag", "model", "seedbag", Quaternion.Euler(15f, -35f, 0f)),
                ("ft_staffofplenty", "attach", "staff", Quaternion.Euler(0f, 90f, -45f)),
            };

            foreach ((string prefab, string model, string name, Quaternion view) in cases)
            {
                // The prefab is looked up among scene prefabs first and then among items, because
                // a build piece and an item sit in different registries. Transform.Find takes a
                // child path below the root.
                GameObject root = ZNetScene.instance.GetPrefab(prefab)
                                  ?? ObjectDB.instance.GetItemPrefab(prefab);
                Transform m = root != null ? root.transform.Find(model) : null;
                if (m == null)
                {
                    _report.Add("render: no model for " + name);
                    continue;
                }

                // A copy is rendered so the prefab itself is not changed. It is made active in
                // case the child is inactive in the prefab.
                GameObject copy = UnityEngine.Object.Instantiate(m.gameObject);
                copy.SetActive(true);
                try
                {
                    Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(copy)
                    {
                        Rotation = view,
                        Width = 1024,
                        Height = 1024,
                        ParticleSimulationTime = -1f,
                        UseCache = false,
                    });
                    if (icon != null)
                    {
                        SavePng(icon.texture, Path.Combine(_out, "render_" + name + ".png"));
                    }

                    _report.Add("render: " + name + " " + (icon != null ? "ok" : "failed"));
                }
                catch (Exception e)
                {
                    _report.Add("render: " + name + " failed: " + e.Message);
                }

                // The copy is destroyed whether the render worked or threw, because the catch does
                // not rethrow. One frame passes between renders.
                UnityEngine.Object.Destroy(copy);
                yield return null;
            }
        }

        /// <summary>
        /// Writes a texture as PNG, converted to a readable format first so a render target or
        /// a compressed texture does not end up empty on disk.
        /// </summary>
        private static void SavePng(Texture tex, string path)
        {
            // Blits the source into a temporary 32-bit render texture at the source size and reads
            // it back into a new RGBA32 texture. The previously active render texture is restored
            // and the temporary one released before the file is written.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            readable.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, EncodePng(readable));
            UnityEngine.Object.Destroy(readable);
        }

        /// <summary>
        /// PNG without the engine module: <c>ImageConversion</c> sits in an optional assembly
        /// the plugin does not reference, so it is called through reflection — and gives an
        /// empty file instead of failing to load the plugin when it is not there.
        /// </summary>
        private static byte[] EncodePng(Texture2D tex)
        {
            // Returns an empty array when the module type or its EncodeToPNG method cannot be
            // found, so the file is then written with zero bytes.
            var m = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : new byte[0];
        }

        /// <summary>
        /// Writes one file in the output folder, in the same way Flush writes the report, creating
        /// the folder first.
        /// </summary>
        private void Write(string file, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(_out);
            File.WriteAllLines(Path.Combine(_out, file), lines);
        }
        /// <summary>Resolves a $token the way the UI shows it, so the tables read as the game.</summary>
        private static string L(string token)
        {
            // Before the localization system exists, the raw token is returned. A null token
            // becomes an empty string before it is localized.
            if (Localization.instance == null)
            {
                return token;
            }

            return Localization.instance.Localize(token ?? "");
        }

        /// <summary>The sound, flash and particles of an effect list as the prefab names the game gave them.</summary>
        private static string Fx(EffectList e)
        {
            // A null list prints "-". An entry without a prefab prints as an empty name between
            // commas.
            return e == null ? "-" : string.Join(",", e.m_effectPrefabs.Select(x => x.m_prefab?.name));
        }

        /// <summary>
        /// Reads out the recipes, items, plants, pickables, drop tables, tools, build tables,
        /// stations, effects and materials of the running game into text files and the report.
        /// </summary>
        private IEnumerator Research()
        {
            // God mode keeps the character alive while it stands idle.
            Player.m_localPlayer.SetGodMode(true);

            // Every section below writes its own text file, sorted line by line so runs can be
            // compared, or adds its lines to the report. Flush is called between sections, so the
            // findings so far are kept.
            ObjectDB db = ObjectDB.instance;

            // Recipes.
            List<string> recipes = new List<string>();
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null)
                {
                    continue;
                }

                // Line format: item prefab, amount, shown name, station, minimum level, enabled
                // flag, then resource:amount+perLevel for each ingredient.
                recipes.Add($"{r.m_item.name} x{r.m_amount} '{L(r.m_item.m_itemData.m_shared.m_name)}' " +
                            $"station {r.m_craftingStation?.name ?? "-"} lvl {r.m_minStationLevel} " +
                            $"enabled {r.m_enabled} res " +
                            string.Join(",", r.m_resources.Select(q => $"{q.m_resItem?.name}:{q.m_amount}+{q.m_amountPerLevel}")));
            }

            Write("recipes.txt", recipes.OrderBy(x => x));

            // Items.
            List<string> items = new List<string>();
            foreach (GameObject go in db.m_items)
            {
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                if (id == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData s = id.m_itemData.m_shared;
                // Each item line has its prefab, shown name, type, weight, stack size, food values
                // (health/stamina/eitr), skill and teleport flag.
                items.Add($"{go.name} '{L(s.m_name)}' type {s.m_itemType} w {s.m_weight} stack {s.m_maxStackSize} " +
                          $"food {s.m_food}/{s.m_foodStamina}/{s.m_foodEitr} skill {s.m_skillType} tele {s.m_teleportable}");
            }

            Write("items.txt", items.OrderBy(x => x));
            Flush();

            // Plants.
            List<string> plants = new List<string>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                Plant pl = p != null ? p.GetComponent<Plant>() : null;
                if (pl == null)
                {
                    continue;
                }

                Piece piece = p.GetComponent<Piece>();
                // Each plant line has its grow radii, biome, cultivated-ground rules from both the
                // plant and its piece, grow time range, scale range, climate tolerance, grown
                // prefabs, resources, place effect and layer.
                plants.Add($"{p.name} '{L(pl.m_name)}' r {pl.m_growRadius} vines {pl.m_growRadiusVines} biome {pl.m_biome} " +
                           $"cult {pl.m_needCultivatedGround}/{piece?.m_cultivatedGroundOnly} grow {pl.m_growTime}-{pl.m_growTimeMax} " +
                           $"scale {pl.m_minScale}-{pl.m_maxScale} heat {pl.m_tolerateHeat} cold {pl.m_tolerateCold} " +
                           $"attach {pl.m_attachDistance} grown {string.Join(",", pl.m_grownPrefabs.Select(g => g?.name))} " +
                           $"res {(piece == null ? "-" : string.Join(",", piece.m_resources.Select(q => q.m_resItem?.name + ":" + q.m_amount)))} " +
                           $"place {(piece == null ? "-" : Fx(piece.m_placeEffect))} layer " +
                           LayerMask.LayerToName(p.layer));
            }

            Write("plants.txt", plants.OrderBy(x => x));

            // Pickables (bushes, flowers, mushrooms, stones).
            List<string> pickables = new List<string>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null)
                {
                    continue;
                }

                // A prefab can carry both Pickable and PickableItem, and then it gets a PICK line
                // and a PITEM line.
                Pickable pk = p.GetComponent<Pickable>();
                if (pk != null)
                {
                    string extra = pk.m_extraDrops == null ? ""
                        : string.Join(",", pk.m_extraDrops.m_drops.Select(x => x.m_item?.name));
                    pickables.Add($"PICK {p.name} '{L(pk.m_overrideName)}' item {pk.m_itemPrefab?.name} " +
                                  $"'{L(pk.m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name)}' " +
                                  $"x{pk.m_amount} respawn {pk.m_respawnTimeMinutes} harvestable {pk.m_harvestable} " +
                                  $"extra [{extra}] " +
                                  $"layer {LayerMask.LayerToName(p.layer)} destructible {p.GetComponent<Destructible>() != null} " +
                                  $"pickEffect {Fx(pk.m_pickEffector)} colliders {p.GetComponentsInChildren<Collider>(true).Length}");
                }

                PickableItem pi = p.GetComponent<PickableItem>();
                if (pi != null)
                {
                    pickables.Add($"PITEM {p.name} item {pi.m_itemPrefab?.name} stack {pi.m_stack} " +
                                  $"random [{string.Join(",", pi.m_randomItemPrefabs?.Select(x => x.m_itemPrefab?.name) ?? new string[0])}]");
                }
            }

            Write("pickables.txt", pickables.OrderBy(x => x));
            Flush();

            // Drop tables, so thresher, quarry and reaping yields are checked against the game.
            List<string> tables = new List<string>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null)
                {
                    continue;
                }

                // Each drop source is tagged by kind: DESTROY, MINE5, MINE, CHAR, CHEST or DESTR.
                // One prefab can give several lines when it carries several of these components.
                DropOnDestroyed dd = p.GetComponent<DropOnDestroyed>();
                if (dd != null)
                {
                    tables.Add($"DESTROY {p.name}: {Drops(dd.m_dropWhenDestroyed)}");
                }

                MineRock5 mr5 = p.GetComponent<MineRock5>();
                if (mr5 != null)
                {
                    tables.Add($"MINE5 {p.name}: {Drops(mr5.m_dropItems)}");
                }

                MineRock mr = p.GetComponent<MineRock>();
                if (mr != null)
                {
                    tables.Add($"MINE {p.name}: {Drops(mr.m_dropItems)}");
                }

                CharacterDrop cd = p.GetComponent<CharacterDrop>();
                if (cd != null)
                {
                    tables.Add($"CHAR {p.name}: " +
                               string.Join(",", cd.m_drops.Select(x => $"{x.m_prefab?.name} {x.m_amountMin}-{x.m_amountMax} @{x.m_chance}")));
                }

                Container c = p.GetComponent<Container>();
                if (c != null && c.m_defaultItems != null && c.m_defaultItems.m_drops.Count > 0)
                {
                    tables.Add($"CHEST {p.name}: {Drops(c.m_defaultItems)}");
                }

                Destructible des = p.GetComponent<Destructible>();
                if (des != null && des.m_spawnWhenDestroyed != null)
                {
                    tables.Add($"DESTR {p.name} -> {des.m_spawnWhenDestroyed.name}");
                }
            }

            Write("drops.txt", tables.OrderBy(x => x));
            Flush();

            // Tool behaviours.
            foreach (GameObject go in db.m_items)
            {
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                if (id == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData s = id.m_itemData.m_shared;
                // A tool is any item with a build table or a harvesting attack, plus staffs,
                // scythes and sickles picked out by name.
                if (s.m_buildPieces != null || (s.m_attack != null && s.m_attack.m_harvest)
                    || go.name.StartsWith("Staff") || go.name.Contains("Scythe") || go.name.Contains("Sickle"))
                {
                    Attack a = s.m_attack, b = s.m_secondaryAttack;
                    _report.Add($"TOOL {go.name} '{L(s.m_name)}' type {s.m_itemType} skill {s.m_skillType} " +
                                $"anim {a?.m_attackAnimation} atype {a?.m_attackType} stam {a?.m_attackStamina} " +
                                $"eitr {a?.m_attackEitr} hp {a?.m_attackHealth} harvest {a?.m_harvest} " +
                                $"r {a?.m_harvestRadius}-{a?.m_harvestRadiusMaxLevel} range {a?.m_attackRange} " +
                                $"proj {a?.m_attackProjectile?.name} spawnTrig {a?.m_spawnOnTrigger?.name} " +
                                $"2nd {b?.m_attackAnimation}/{b?.m_attackType}/{b?.m_attackEitr} " +
                                $"dur {s.m_maxDurability} useDur {s.m_useDurability} drain {s.m_useDurabilityDrain} " +
                                $"pieces {s.m_buildPieces?.name} trigger {Fx(a?.m_triggerEffect)} start {Fx(a?.m_startEffect)} " +
                                $"hitFx {Fx(s.m_hitEffect)} eitrRegen? " +
                                $"attachOverride {s.m_attachOverride}");
                }
            }

            Flush();

            // Build tables the items unlock, with the terrain operations of their pieces.
            foreach (GameObject go in db.m_items)
            {
                // Each build table is listed with its pieces, except the hammer's. A piece that
                // carries a TerrainOp gets an indented line with its level, raise, smooth and
                // paint settings.
                PieceTable pt = go?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (pt == null || go.name == "Hammer")
                {
                    continue;
                }

                foreach (GameObject pg in pt.m_pieces)
                {
                    Piece pc = pg?.GetComponent<Piece>();
                    if (pc == null)
                    {
                        continue;
                    }

                    _report.Add($"TABLE {go.name}: {pg.name} '{L(pc.m_name)}' cat {pc.m_category} " +
                                $"cult {pc.m_cultivatedGroundOnly} harvest {pc.m_harvest} r {pc.m_harvestRadius}-{pc.m_harvestRadiusMaxLevel} " +
                                $"space {pc.m_spaceRequirement} res {string.Join(",", pc.m_resources.Select(q => q.m_resItem?.name + ":" + q.m_amount))} " +
                                $"biome {pc.m_onlyInBiome} place {Fx(pc.m_placeEffect)}");
                    TerrainOp to = pg.GetComponent<TerrainOp>();
                    if (to != null)
                    {
                        TerrainOp.Settings s = to.m_settings;
                        _report.Add($"  TERRAINOP level {s.m_level}/{s.m_levelRadius} raise {s.m_raise}/{s.m_raiseRadius}/{s.m_raiseDelta} " +
                                    $"smooth {s.m_smooth}/{s.m_smoothRadius} paint {s.m_paintCleared} {s.m_paintType} r {s.m_paintRadius} heightCheck {s.m_paintHeightCheck}");
                    }
                }
            }

            Flush();

            // The cart and the stations, as concrete references.
            Dump(ZNetScene.instance.GetPrefab("Cart").transform, 0);
            foreach (string st in new[] { "piece_workbench", "forge", "piece_artisanstation", "blackforge",
                       "piece_magetable", "piece_stonecutter", "piece_cauldron" })
            {
                GameObject g = ZNetScene.instance.GetPrefab(st);
                CraftingStation cs = g != null ? g.GetComponent<CraftingStation>() : null;
                _report.Add($"STATION {st}: " + (cs == null ? "missing" : $"{L(cs.m_name)} range {cs.m_rangeBuild}"));
            }

            // Which of the planned effects exist in the game at all.
            var names = ZNetScene.instance.m_prefabs.Where(x => x != null).Select(x => x.name).Distinct().OrderBy(n => n).ToList();
            _report.Add("DVERGR " + string.Join(" ", names.Where(n => n.IndexOf("dverg", StringComparison.OrdinalIgnoreCase) >= 0)));
            var fx = new[] { "pick", "harvest", "cultivat", "scythe", "staff", "eitr", "heal", "shield", "green", "magic", "plant", "grow", "hoe", "dirt", "mud", "root" };
            // Only effect prefabs are kept, meaning names that begin with sfx_, vfx_ or fx_, and
            // only those with one of the keywords anywhere in the name, ignoring case.
            _report.Add("FX " + string.Join(" ", names.Where(n => (n.StartsWith("sfx_") || n.StartsWith("vfx_") || n.StartsWith("fx_"))
                                                                  && fx.Any(f => n.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))));

            // Biomes, for assertions about valid planting places.
            _report.Add("BIOMES " + string.Join(",", Enum.GetNames(typeof(Heightmap.Biome))));

            // What the game's own models are covered with, so the mod's render can match the
            // wood and the metal it stands in for.
            foreach (string m in new[] { "Cart", "blackforge", "piece_magetable", "Cultivator", "Hoe",
                                          "StaffGreenRoots", "MechanicalSpring", "YggdrasilWood", "BlackMetal" })
            {
                // Each label is looked up as a scene prefab first and then as an item; DumpMats
                // notes the ones found in neither.
                DumpMats(m, ZNetScene.instance.GetPrefab(m) ?? db.GetItemPrefab(m));
            }

            Flush();
            yield break;
        }

        private static string Drops(DropTable t)
        {
            if (t == null)
            {
                return "-";
            }

            return $"[{t.m_dropMin}-{t.m_dropMax} @{t.m_dropChance}] " +
                   string.Join(",", t.m_drops.Select(x => $"{x.m_item?.name} {x.m_stackMin}-{x.m_stackMax} w{x.m_weight}"));
        }

        /// <summary>
        /// Writes the materials of a prefab's renderers, with shader, main texture and colour.
        /// </summary>
        private void DumpMats(string label, GameObject go)
        {
            if (go == null)
            {
                _report.Add($"MAT {label}: missing");
                return;
            }

            // Inactive renderers are included, but particle renderers are not. For each material
            // it lists the name, the shader, the main texture's name and width if it has one, and
            // the colour if the shader has a _Color property.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }

                _report.Add($"MAT {label}/{r.gameObject.name} ({r.GetType().Name}): " +
                            string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m =>
                                $"{m.name} [{m.shader.name}] tex " +
                                (m.HasProperty("_MainTex") && m.mainTexture != null
                                    ? m.mainTexture.name + " " + m.mainTexture.width
                                    : "-") +
                                (m.HasProperty("_Color") ? " col " + m.color.ToString("F2") : ""))));
            }
        }

        /// <summary>
        /// Writes the hierarchy with its components and their main settings.
        /// </summary>
        private void Dump(Transform t, int depth)
        {
            // Indents two spaces per depth level. The object's own line carries its layer, local
            // position, rotation, scale and active flag.
            string pad = new string(' ', depth * 2);
            _report.Add(pad + $"{t.name} layer {LayerMask.LayerToName(t.gameObject.layer)} " +
                        $"lp {t.localPosition:F2} lr {t.localEulerAngles:F0} ls {t.localScale:F2} active {t.gameObject.activeSelf}");
            foreach (Component c in t.GetComponents<Component>())
            {
                // The transform is skipped because the object's own line already describes it.
                if (c == null || c is Transform)
                {
                    continue;
                }

                string extra = c.GetType().Name;
                // Only the first matching type adds its settings; any other component is listed by
                // its type name alone.
                if (c is Rigidbody rb)
                {
                    extra += $" mass {rb.mass} drag {rb.linearDamping}/{rb.angularDamping} com {rb.centerOfMass:F2}";
                }
                else if (c is BoxCollider bx)
                {
                    extra += $" c {bx.center:F2} s {bx.size:F2} trig {bx.isTrigger}";
                }
                else if (c is SphereCollider sp)
                {
                    extra += $" c {sp.center:F2} r {sp.radius:F2} trig {sp.isTrigger}";
                }
                else if (c is CapsuleCollider cap)
                {
                    extra += $" c {cap.center:F2} r {cap.radius:F2} h {cap.height:F2} dir {cap.direction}";
                }
                else if (c is MeshCollider mc)
                {
                    extra += $" convex {mc.convex} mesh {mc.sharedMesh?.name}";
                }
                else if (c is Joint j)
                {
                    extra += $" connected {j.connectedBody?.name} anchor {j.anchor:F2}";
                }
                else if (c is Renderer r)
                {
                    extra += " mats " + string.Join(", ", r.sharedMaterials.Where(m => m != null)
                        .Select(m => m.name + " [" + m.shader.name + "]"));
                }
                else if (c is Piece p)
                {
                    extra += $" name {p.m_name} cat {p.m_category} station {p.m_craftingStation?.name} " +
                             $"res {string.Join(",", p.m_resources.Select(q => q.m_resItem?.name + ":" + q.m_amount))}";
                }
                else if (c is Vagon v)
                {
                    extra += $" attachPoint {v.m_attachPoint?.name}@{v.m_attachPoint?.localPosition:F2} " +
                             $"detachDist {v.m_detachDistance} attachOffset {v.m_attachOffset} breakForce {v.m_breakForce} " +
                             $"spring {v.m_spring} damping {v.m_springDamping} baseMass {v.m_baseMass} " +
                             $"itemMass {v.m_itemWeightMassFactor} extraPull {v.m_playerExtraPullMass} " +
                             $"wheels {v.m_wheels.Length}";
                }
                else if (c is Container cont)
                {
                    extra += $" name {cont.m_name} w {cont.m_width} h {cont.m_height}";
                }
                else if (c is WearNTear w)
                {
                    extra += $" hp {w.m_health} mat {w.m_materialType}";
                }

                _report.Add(pad + "  + " + extra);
            }

            // Recurses into every child, so the whole hierarchy below the starting transform is
            // written depth first.
            foreach (Transform child in t)
            {
                Dump(child, depth + 1);
            }
        }

        private static bool Wants(string scene)
        {
            // An empty ONLY list selects every scene. Otherwise the names are split on commas,
            // trimmed and compared ignoring case. For example, ONLY="Plough, bag" runs the plough
            // and bag scenes but not the drill.
            string only = Var("ONLY");
            return string.IsNullOrEmpty(only) ||
                   only.Split(',').Any(s => s.Trim().Equals(scene, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Turns off motion blur and depth of field for the test pictures.</summary>
        private void NoBlur()
        {
            // Reaches the post-processing profile through non-public members by reflection. Any
            // missing member ends the chain quietly through the null checks, and an exception is
            // written to the report instead of ending the scene.
            try
            {
                CameraEffects ce = CameraEffects.instance;
                object profile = ce != null ? typeof(CameraEffects).GetField("m_postProcessing",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(ce) : null;
                // The profile is read as a field first and as a property second, so either form of
                // the member is found.
                object prof = profile?.GetType().GetField("profile",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(profile)
                    ?? profile?.GetType().GetProperty("profile",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(profile);
                if (prof == null)
                {
                    return;
                }

                foreach (string f in new[] { "motionBlur", "depthOfField" })
                {
                    object effect = prof.GetType().GetField(f,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(prof);
                    effect?.GetType().GetProperty("enabled",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(effect, false);
                }
            }
            catch (Exception e)
            {
                _report.Add("noblur: " + e.Message);
            }
        }

        private IEnumerator Scenes()
        {
            // Ghost mode, a fixed time of day and clear weather keep the scenes and the pictures
            // the same from run to run.
            Player p = Player.m_localPlayer;
            p.SetGhostMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.37f;
            EnvMan.instance.m_debugEnv = "Clear";
            if (GameCamera.instance != null)
            {
                GameCamera.instance.m_distance = 5f; // close pull while photographing
            }

            NoBlur();
            _report.Add("op: " + (Plough.CultivateOp != null
                ? $"{Plough.CultivateOp.name} r {Plough.CultivateOp.m_settings.m_paintRadius}, share op {Plough.ShareOp?.name}"
                : "none"));

            // The farming crops the plugin knows (cf. Crops).
            foreach (FieldCrop c in Crops.All)
            {
                _report.Add("crop: " + c);
            }

            // Two checks on the crop table come first; they need no terrain, so they still run
            // when no meadow is found later.
            Check(Crops.All.Count >= 8, $"crops: the field crops of the game are known ({Crops.All.Count})");
            Check(Crops.BySeed("CarrotSeeds")?.Name == "sapling_carrot"
                  && Crops.BySeed("Carrot")?.Name == "sapling_seedcarrot",
                "crops: carrot seeds sow carrots, carrots sow seed carrots (as with the cultivator)");

            Flush();

            // A dry flat meadow in a farmable biome, away from the spawn point.
            if (!FindFlat(p.transform.position, out _flat, out _flatDir))
            {
                _report.Add("scene: no flat meadow found");
                yield break;
            }

            _report.Add($"scene: flat meadow at {_flat} dir {_flatDir}");

            // Go there and clear the ground for the scenes.
            yield return StartCoroutine(Travel(p, _flat));
            // Everything listed in ClearArea within 45 m of the meadow is removed before any scene
            // starts.
            ClearArea(_flat, 45f);
            yield return new WaitForSeconds(1f);

            // Each scene is run only when selected by ONLY, inside its own Safe wrapper, so a
            // throw in one scene still lets the next one run. Flush after each scene keeps the
            // report current.
            if (Wants("plough"))
            {
                yield return StartCoroutine(Safe(PloughScene(p)));
            }

            Flush();

            if (Wants("drill"))
            {
                yield return StartCoroutine(Safe(DrillScene(p)));
            }

            Flush();

            if (Wants("reaper"))
            {
                yield return StartCoroutine(Safe(ReaperScene(p)));
            }

            Flush();

            // The second meadow is searched only when the bag or the staff is wanted. If none is
            // found, Scenes ends there, so the bag, staff and render steps are all skipped.
            if (Wants("bag") || Wants("staff"))
            {
                // The bag and the staff get a meadow of their own, away from the first one.
                if (!FindFlat(_flat + new Vector3(70f, 0f, 70f), out _flat2, out _))
                {
                    _report.Add("scene: no second flat meadow");
                    yield break;
                }

                _report.Add($"scene: second flat meadow at {_flat2}");
                yield return StartCoroutine(Travel(p, _flat2));
                ClearArea(_flat2, 30f);
                yield return new WaitForSeconds(1f);
            }

            if (Wants("bag"))
            {
                yield return StartCoroutine(Safe(BagScene(p)));
            }

            Flush();

            if (Wants("staff"))
            {
                yield return StartCoroutine(Safe(StaffScene(p)));
            }

            Flush();

            if (Wants("renders"))
            {
                yield return StartCoroutine(Safe(Renders()));
            }

            Flush();
        }

        private IEnumerator MpScenes()
        {
            yield break;
        }

        // ---------------------------------------------------------------------------

        /// <summary>
        /// A flat meadow in a farmable biome, searched from a point outwards.
        /// </summary>
        private bool FindFlat(Vector3 from, out Vector3 at, out Vector3 dir)
        {
            // Searches rings 12 m apart out to 588 m. A ring of radius r gets max(1, r / 6) evenly
            // spaced samples: the starting point alone at r = 0, 2 points at 12 m and 10 points at
            // 60 m, so neighbouring samples lie about 38 m apart.
            WorldGenerator wg = WorldGenerator.instance;
            float sea = ZoneSystem.instance.m_waterLevel;
            at = from;
            dir = Vector3.forward;
            for (float ring = 0f; ring < 600f; ring += 12f)
            {
                for (int i = 0; i < Mathf.Max(1, (int)(ring / 6f)); i++)
                {
                    float a = i * Mathf.PI * 2f / Mathf.Max(1, (int)(ring / 6f));
                    float x = from.x + Mathf.Cos(a) * ring;
                    float z = from.z + Mathf.Sin(a) * ring;
                    // A candidate must be in the Meadows biome, by the world generator, and at
                    // least 2 m above the water level.
                    if (wg.GetBiome(x, z) != Heightmap.Biome.Meadows)
                    {
                        continue;
                    }

                    float h = wg.GetHeight(x, z);
                    if (h < sea + 2f)
                    {
                        continue;
                    }

                    bool flat = true;
                    // The candidate passes only if every point of a 13 by 9 grid, 3 m apart,
                    // covering ±18 m in X and ±12 m in Z, is within 1.2 m of its height, more than
                    // 1.5 m above water and in the Meadows. The long side of that box runs along
                    // X, which is why dir is set to +X.
                    for (float dx = -18f; dx <= 18f && flat; dx += 3f)
                    {
                        for (float dz = -12f; dz <= 12f && flat; dz += 3f)
                        {
                            float h2 = wg.GetHeight(x + dx, z + dz);
                            flat = Mathf.Abs(h2 - h) < 1.2f && h2 > sea + 1.5f
                                   && wg.GetBiome(x + dx, z + dz) == Heightmap.Biome.Meadows;
                        }
                    }

                    // The first candidate that passes wins; its height comes from the world
                    // generator, not from loaded terrain. When none passes, `at` stays at the
                    // start point, `dir` at +Z, and false is returned.
                    if (flat)
                    {
                        at = new Vector3(x, h, z);
                        dir = Vector3.right;
                        return true;
                    }
                }
            }

            return false;
        }

        private static float Yaw(Vector3 d)
        {
            // Compass yaw in degrees: 0 along +Z and 90 along +X, matching Quaternion.Euler(0,
            // yaw, 0) and the bearing used by Look. For example, Yaw(Vector3.right) is 90.
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Places the prefab 0.15 m above the ground, turned to the given yaw. It returns null when
        /// the prefab is missing, and also when the spawned object has no component of type T, so
        /// callers check for null.
        /// </summary>
        private T Spawn<T>(string prefab, Vector3 at, float yaw) where T : Component
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null)
            {
                _report.Add("spawn: no prefab " + prefab);
                return null;
            }

            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.15f;
            GameObject go = UnityEngine.Object.Instantiate(p, at, Quaternion.Euler(0f, yaw, 0f));
            return go.GetComponent<T>();
        }

        /// <summary>Walks the character up to the drawbar and hitches the implement.</summary>
        private IEnumerator Hitch(Player p, Implement im)
        {
            // Stands the character at the attach point minus the cart's attach offset, facing the
            // same way as the implement. It then uses the cart's own interact and waits at most 3
            // seconds. It does not report a failure itself; callers check IsAttached afterwards.
            Vagon v = im.GetComponent<Vagon>();
            Vector3 spot = v.m_attachPoint.position - v.m_attachOffset;
            Stand(p, spot);
            p.transform.rotation = Quaternion.LookRotation(im.transform.forward);
            yield return new WaitForSeconds(0.4f);
            v.Interact(p, false, false); // the user's own interact, like the game's own cart
            float until = Time.time + 3f;
            while (!v.IsAttached() && Time.time < until)
            {
                yield return null;
            }
        }

        /// <summary>Walks the character straight ahead for a while.</summary>
        private IEnumerator Walk(Player p, Vector3 dir, float seconds, Action each = null)
        {
            // The player controller is switched off so keyboard input cannot overwrite the
            // controls that are set here each frame.
            PlayerController pc = p.GetComponent<PlayerController>();
            if (pc != null)
            {
                pc.enabled = false;
            }

            // Measured in game time. Each frame it sets the look direction and full forward input,
            // then runs the callback, so the callback sees the state of the frame as it is being
            // walked.
            float t0 = Time.time;
            while (Time.time - t0 < seconds)
            {
                p.SetLookDir(dir);
                p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, false, false, false);
                p.UpdateEyeRotation();
                each?.Invoke();
                yield return null;
            }

            // Clears the movement input before handing control back, so the character stops
            // instead of walking on.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (pc != null)
            {
                pc.enabled = true;
            }
        }

        /// <summary>
        /// The fraction of a strip between two points lying on cultivated soil, sampled across its width.
        /// </summary>
        private static float CultivatedShare(Vector3 a, Vector3 b, float side0, float side1)
        {
            // `side` is up × dir, which points to the right of the direction: for dir = +Z it is
            // +X. Samples are taken every 0.5 m along the strip and every 0.2 m across it from
            // side0 to side1. The 0.001 margin keeps the last column despite rounding, and equal
            // side values give exactly one column.
            Vector3 dir = (b - a).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            int good = 0, total = 0;
            float length = Vector3.Distance(a, b);
            for (float s = 0f; s <= length; s += 0.5f)
            {
                for (float w = side0; w <= side1 + 0.001f; w += 0.2f)
                {
                    Vector3 p = a + dir * s + side * w;
                    Heightmap h = Heightmap.FindHeightmap(p);
                    total++;
                    // A point outside any heightmap counts as not cultivated. For example, a 7 m
                    // strip from -0.75 to 0.75 gives 15 × 8 = 120 points, and 96 cultivated ones
                    // give 0.8. The result is 0 only when side1 is below side0.
                    if (h != null && h.IsCultivated(p))
                    {
                        good++;
                    }
                }
            }

            return total == 0 ? 0f : (float)good / total;
        }

        /// <summary>
        /// Cultivates a rectangle of ground with the plough's cultivate op, so a scene has a
        /// field to work on.
        /// </summary>
        private void MakeField(Vector3 c, Vector3 f, float length, float width)
        {
            // Spots are 0.9 paint radii apart, so neighbouring circles overlap. For example, with
            // a radius of 2 the step is 1.8, and a length of 10 gives spots at -5, -3.2, -1.4,
            // 0.4, 2.2 and 4.0. The last spot is 1 m short of the edge, which its 2 m circle still
            // covers.
            Vector3 side = Vector3.Cross(Vector3.up, f);
            // Spots close enough that the cultivated circles overlap.
            float step = Plough.CultivateOp.m_settings.m_paintRadius * 0.9f;
            for (float a = -length / 2; a <= length / 2; a += step)
            {
                for (float b = -width / 2; b <= width / 2; b += step)
                {
                    Vector3 p = c + f * a + side * b;
                    p.y = ZoneSystem.instance.GetGroundHeight(p);
                    UnityEngine.Object.Instantiate(Plough.CultivateOp.gameObject, p, Quaternion.identity);
                }
            }
        }

        private static List<Plant> PlantsNear(Vector3 c, float r)
        {
            // Finds every Plant in the scene and keeps those strictly closer than r in the
            // horizontal plane, so height differences are ignored.
            return UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Where(p => p != null && Utils.DistanceXZ(p.transform.position, c) < r).ToList();
        }

        private static float MinGap(List<Plant> plants)
        {
            // Compares every pair of plants. With no plants or only one, it returns
            // float.MaxValue, so the gap checks pass on an empty or single-plant list.
            float min = float.MaxValue;
            for (int i = 0; i < plants.Count; i++)
            {
                for (int j = i + 1; j < plants.Count; j++)
                {
                    min = Mathf.Min(min, Utils.DistanceXZ(plants[i].transform.position, plants[j].transform.position));
                }
            }

            return min;
        }

        private IEnumerator PloughScene(Player p)
        {
            Vector3 dir = _flatDir;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The plough starts 14 m before the meadow's centre and 6 m to its side, so its lane
            // runs across the meadow.
            Vector3 at = _flat - dir * 14f + side * 6f;
            Plough pl = Spawn<Plough>("ft_plough", at, Yaw(dir));
            Check(pl != null, "plough: the piece spawns with its behaviour");
            if (pl == null)
            {
                yield break;
            }

            Vagon v = pl.GetComponent<Vagon>();
            Check(v != null && v.m_wheels.Length == 2 && v.m_wheels.All(w => w != null) && v.m_container == null,
                $"plough: cart hitch and both wheels kept, no storage ({v?.m_wheels.Length} wheels)");
            yield return new WaitForSeconds(2f);

            yield return StartCoroutine(Hitch(p, pl));
            Check(v.IsAttached(), "plough: E hitches the plough like a cart");
            Check(pl.Mode == Plough.Lifted, "plough: the shares start lifted");
            pl.SwitchMode();
            yield return new WaitForSeconds(0.3f);
            Check(pl.Mode == Plough.Lowered, $"plough: shift+E lowers the shares (mode {pl.Mode})");

            p.AddStamina(999f);
            // Skill progress is measured as level × 1000 plus the accumulator, so a level-up
            // during the walk still reads as an increase.
            float skill0 = p.GetSkills().GetSkill(Skills.SkillType.Farming).m_accumulator
                           + p.GetSkillLevel(Skills.SkillType.Farming) * 1000f;

            Vector3 centerStart = pl.WorkCenter;
            float minStam = 999f;
            bool shotTaken = false;
            yield return StartCoroutine(Walk(p, dir, 9f, () =>
            {
                minStam = Mathf.Min(minStam, p.GetStamina());
                // The side photograph is started without waiting, exactly once, when the work
                // centre has moved more than 9 m; it runs while the walk goes on.
                if (!shotTaken && Vector3.Distance(centerStart, pl.WorkCenter) > 9f)
                {
                    shotTaken = true;
                    StartCoroutine(MainShot("plough_side", Look(pl.transform.position + Vector3.up * 0.5f,
                        Yaw(dir) + 115f, 5.5f, 2.2f)));
                }
            }));
            yield return new WaitForSeconds(1.2f);

            Vector3 centerEnd = pl.WorkCenter;
            float walked = Utils.DistanceXZ(centerStart, centerEnd);
            float skill1 = p.GetSkills().GetSkill(Skills.SkillType.Farming).m_accumulator
                           + p.GetSkillLevel(Skills.SkillType.Farming) * 1000f;

            // The lane behind the shares, sampled for cultivated ground inside it, beside it and
            // across its width.
            Vector3 strip0 = centerStart + dir * 1.5f, strip1 = centerEnd - dir * 1f;
            float along = CultivatedShare(strip0, strip1, -0.75f, 0.75f);
            float outside = Mathf.Max(CultivatedShare(strip0, strip1, 1.8f, 2.4f),
                                      CultivatedShare(strip0, strip1, -2.4f, -1.8f));
            float width = 0f;
            // Adds 0.1 m for each of the 51 single columns from -2.5 to 2.5 m that are more than
            // 80% cultivated, to estimate the strip's width.
            for (float w = -2.5f; w <= 2.5f; w += 0.1f)
            {
                if (CultivatedShare(strip0, strip1, w, w) > 0.8f)
                {
                    width += 0.1f;
                }
            }

            // The profile across the lane, a quarter of a metre at a time; the longest run of
            // well cultivated lines is the width of the strip.
            var profile = new System.Text.StringBuilder("plough: profile across");
            float run = 0f, maxRun = 0f;
            for (float w = -1.75f; w <= 1.76f; w += 0.25f)
            {
                float share = CultivatedShare(strip0, strip1, w, w);
                profile.Append($" {w:0.00}:{share:P0}");
                // A run grows by 0.25 m for each column above 92% and resets to 0 on any column
                // below. Seven good columns in a row, such as -0.75 to 0.75, give 1.75 m, the
                // least the check accepts.
                run = share > 0.92f ? run + 0.25f : 0f;
                maxRun = Mathf.Max(maxRun, run);
            }

            _report.Add(profile.ToString());
            _report.Add($"plough: walked {walked:0.0} m, cultivated inside {along:P0}, outside {outside:P0}, " +
                        $"strip width {width:0.0} m, stamina low {minStam:0}, skill +{skill1 - skill0:0.00}");
            Check(walked > 8f, $"plough: the plough follows the puller ({walked:0.0} m)");
            Check(maxRun >= 1.75f, $"plough: a strip of field at least 1.75 m wide lies behind the shares ({maxRun:0.00} m)");
            Check(outside < 0.05f, $"plough: beside the strip the meadow stays ({outside:P0})");
            Check(minStam < p.GetMaxStamina() - 3f, $"plough: ploughing costs stamina (lowest {minStam:0} of {p.GetMaxStamina():0})");
            Check(skill1 > skill0, "plough: ploughing trains farming");

            // Lifted, only empty ground is passed over.
            pl.SwitchMode();
            yield return new WaitForSeconds(0.3f);
            Vector3 centerMid = pl.WorkCenter;
            yield return StartCoroutine(Walk(p, dir, 3f));
            yield return new WaitForSeconds(1f);
            Vector3 centerEnd2 = pl.WorkCenter;
            float lifted = CultivatedShare(centerMid + dir * 1.5f, centerEnd2 - dir * 0.3f, -0.6f, 0.6f);
            Check(pl.Mode == Plough.Lifted && Utils.DistanceXZ(centerMid, centerEnd2) > 2f && lifted < 0.1f,
                $"plough: with the shares lifted nothing is ploughed ({lifted:P0} over {Utils.DistanceXZ(centerMid, centerEnd2):0.0} m)");

            yield return StartCoroutine(MainShot("plough_strip",
                Look(Vector3.Lerp(centerStart, centerEnd, 0.5f), Yaw(dir) + 160f, 9f, 6f)));

            v.Interact(p, false, false);
            yield return new WaitForSeconds(0.5f);
            Check(!v.IsAttached(), "plough: E again unhitches");
            // After unhitching, the character stands 2.2 m to the side of the plough and faces it,
            // for a picture of the game view with the interface shown.
            Stand(p, pl.transform.position + Vector3.Cross(Vector3.up, dir) * 2.2f);
            p.SetLookDir(-Vector3.Cross(Vector3.up, dir));
            p.UpdateEyeRotation();
            yield return new WaitForSeconds(0.6f);
            yield return StartCoroutine(Shot("plough_hover"));
        }

        private IEnumerator DrillScene(Player p)
        {
            Vector3 dir = _flatDir;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The drill field lies 4 m to the side of the meadow's centre, 18 m along the
            // direction by 9 m across. Its two lanes run at +2 and -2.2 m from its centre.
            Vector3 fieldC = _flat - side * 4f; // away from the plough's lane
            MakeField(fieldC, dir, 18f, 9f);
            yield return new WaitForSeconds(1.5f);

            // One pass sowing densely, one in rows.
            yield return StartCoroutine(Sow(p, fieldC + side * 2f, dir, SowPattern.Dense, "dense", 0));
            Flush();
            yield return StartCoroutine(Sow(p, fieldC - side * 2.2f, dir, SowPattern.Rows, "rows", 1));
            yield return StartCoroutine(MainShot("drill_field",
                Look(fieldC, Yaw(dir) + 150f, 11f, 7f)));
        }

        private IEnumerator Sow(Player p, Vector3 laneC, Vector3 dir, SowPattern pattern, string label, int idx)
        {
            // Each drill starts 12 m before its lane's centre. An 11-second walk takes it over the
            // field.
            Vector3 at = laneC - dir * 12f;
            SeedDrill sd = Spawn<SeedDrill>("ft_seeddrill", at, Yaw(dir));
            Check(sd != null, $"drill {label}: the piece spawns with its behaviour");
            if (sd == null)
            {
                yield break;
            }

            yield return new WaitForSeconds(2f);

            Container box = sd.GetComponentInChildren<Container>();
            Inventory inv = box.GetInventory();
            // The hopper gets 60 carrot seeds and 20 turnip seeds; only the carrot seeds and
            // carrot saplings are counted afterwards.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 60);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("TurnipSeeds"), 20);
            int seeds0 = inv.CountItems("$item_carrotseeds");
            Check(box.m_width * box.m_height == 8 && seeds0 == 60,
                $"drill {label}: the hopper holds 4×2 stacks and takes seed ({seeds0})");

            yield return StartCoroutine(Hitch(p, sd));
            Check(sd.GetComponent<Vagon>().IsAttached(), $"drill {label}: hitched");

            while (sd.Pattern != pattern)
            {
                sd.SwitchMode();
                yield return new WaitForSeconds(0.2f);
            }

            // Records the instance IDs of all plants already within 30 m, so the plants of the
            // first pass are not counted again in the second.
            HashSet<int> before = new HashSet<int>(PlantsNear(laneC, 30f).Select(pl => pl.GetInstanceID()));
            bool shotTaken = false;
            Vector3 work0 = sd.WorkCenter;
            yield return StartCoroutine(Walk(p, dir, 11f, () =>
            {
                if (!shotTaken && idx == 0 && Vector3.Distance(work0, sd.WorkCenter) > 10f)
                {
                    shotTaken = true;
                    StartCoroutine(MainShot("drill_side", Look(sd.transform.position + Vector3.up * 0.6f,
                        Yaw(dir) + 120f, 6f, 2.4f)));
                }
            }));
            yield return new WaitForSeconds(1f);

            int seeds1 = inv.CountItems("$item_carrotseeds");
            List<Plant> plants = PlantsNear(laneC, 30f)
                .Where(pl => !before.Contains(pl.GetInstanceID())
                             && Utils.GetPrefabName(pl.gameObject) == "sapling_carrot").ToList();
            int sown = plants.Count;
            float pitch = CropRoom.Pitch(Crops.BySeed("CarrotSeeds").Spacing);
            float minGap = MinGap(plants);
            bool onField = plants.All(pl => Crops.SoilGood(Heightmap.FindHeightmap(pl.transform.position), pl.transform.position));
            _report.Add($"drill {label}: sown {sown} carrots, seeds {seeds0} -> {seeds1}, pitch {pitch:0.00}, " +
                        $"min gap {minGap:0.00}, sown this pass {sd.SownThisPass}");
            Check(sown > 15, $"drill {label}: the drill sows the field ({sown} saplings)");
            Check(seeds0 - seeds1 == sown, $"drill {label}: one seed for each sapling ({seeds0 - seeds1} used, {sown} sown)");
            Check(minGap >= pitch - 0.02f, $"drill {label}: no two saplings closer than the pitch ({minGap:0.00} >= {pitch:0.00})");
            Check(onField, $"drill {label}: every sapling stands on the field");

            if (pattern == SowPattern.Rows)
            {
                // The furrows of the pass: one group of rows, the next lane left empty.
                Vector3 side2 = Vector3.Cross(Vector3.up, dir);
                // Each sapling's position along the side axis is rounded in steps of 2 pitches for
                // the lane and in steps of 1 pitch for the row. Equal counts mean no lane holds
                // two rows. For example, with pitch 0.5, rows at 0 and 0.5 m fall into one lane
                // (Mathf.Round rounds halves to the even number), so 2 rows in 1 lane fail.
                int lanesUsed = plants.Select(pl => Mathf.Round(Vector3.Dot(pl.transform.position, side2) / (pitch * 2f))).Distinct().Count();
                int rows = plants.Select(pl => Mathf.Round(Vector3.Dot(pl.transform.position, side2) / pitch)).Distinct().Count();
                Check(lanesUsed == rows, $"drill rows: every second row stays empty ({rows} rows in {lanesUsed} lanes)");
            }

            // The sown saplings are healthy where they stand.
            yield return new WaitForSeconds(12f);
            int grown = plants.Count(pl => pl != null && pl.GetStatus() == Plant.Status.Healthy);
            string statuses = string.Join(", ", plants.Where(pl => pl != null && pl.GetStatus() != Plant.Status.Healthy)
                .Take(5).Select(pl => pl.GetStatus() + "@" + pl.transform.position.ToString("F1")));
            Check(grown == plants.Count, $"drill {label}: every sapling grows healthy ({grown} of {plants.Count}) {statuses}");

            sd.GetComponent<Vagon>().Interact(p, false, false);
            yield return new WaitForSeconds(0.4f);

            if (idx == 0)
            {
                Stand(p, sd.transform.position + Vector3.Cross(Vector3.up, dir) * 2.6f);
                p.SetLookDir(-Vector3.Cross(Vector3.up, dir));
                p.UpdateEyeRotation();
                yield return new WaitForSeconds(0.6f);
                yield return StartCoroutine(Shot("drill_hover"));
            }
        }

        private IEnumerator ReaperScene(Player p)
        {
            Vector3 dir = _flatDir;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The reaper's field lies 11 m to the side of the meadow's centre: 16 m along the
            // direction by 6 m across.
            Vector3 fieldC = _flat + side * 11f; // its own stretch, far from the sown plots
            MakeField(fieldC, dir, 16f, 6f);
            yield return new WaitForSeconds(1.5f);

            // Ripe crops on the field (close enough together that a short pass takes them all),
            // wild mushrooms among them, and a bush beside them that must be left alone.
            var crops = new List<Pickable>();
            GameObject carrotPrefab = ZNetScene.instance.GetPrefab("Pickable_Carrot");
            // The carrot grid is 12 positions along (-5 to 4.9 m in steps of 0.9) by 3 across
            // (-1.1, -0.2 and 0.7 m), so 36 ripe carrots are planted.
            for (float d = -5f; d <= 5f; d += 0.9f)
            {
                for (float w = -1.1f; w <= 1.11f; w += 0.9f)
                {
                    Vector3 at = fieldC + dir * d + side * w;
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    crops.Add(UnityEngine.Object.Instantiate(carrotPrefab, at, Quaternion.identity).GetComponent<Pickable>());
                }
            }

            var mushrooms = new List<Pickable>();
            foreach (float d0 in new[] { -2.3f, 3.1f })
            {
                Vector3 at = fieldC + dir * d0 + side * 0.45f; // mid-lane, in the way of the share
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                mushrooms.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Mushroom"), at, Quaternion.identity).GetComponent<Pickable>());
            }

            Vector3 bushAt = fieldC + dir * 0.4f + side * 1.8f;
            bushAt.y = ZoneSystem.instance.GetGroundHeight(bushAt);
            Pickable bush = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), bushAt, Quaternion.identity).GetComponent<Pickable>();
            yield return new WaitForSeconds(1f);
            yield return StartCoroutine(MainShot("reaper_before", Look(fieldC, Yaw(dir) + 140f, 8f, 4f)));

            // The reaper starts 11 m before the field's centre. A 12-second walk takes it across
            // the field, which runs from -5 to 5 m.
            Reaper rp = Spawn<Reaper>("ft_reaper", fieldC - dir * 11f, Yaw(dir));
            Check(rp != null, "reaper: the piece spawns with its behaviour");
            if (rp == null)
            {
                yield break;
            }

            yield return new WaitForSeconds(2f);
            Container box = rp.GetComponentInChildren<Container>();
            Inventory inv = box.GetInventory();
            Check(box.m_width == 6 && box.m_height == 3, $"reaper: the crop box is as large as the cart's ({box.m_width}x{box.m_height})");
            // The 40 seeds go into the reaper's box, not the player's pack, so resowing can be
            // checked against the box alone.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 40);

            yield return StartCoroutine(Hitch(p, rp));
            Check(rp.GetComponent<Vagon>().IsAttached(), "reaper: hitched");
            // Cycles the reaper's modes every 0.2 s until it reaches the mode that reaps and also
            // sows.
            while (rp.Reaping != ReapMode.ReapAndSow)
            {
                rp.SwitchMode();
                yield return new WaitForSeconds(0.2f);
            }

            int carrots0 = p.GetInventory().CountItems("$item_carrot");
            bool shot = false;
            Vector3 work0 = rp.WorkCenter;
            yield return StartCoroutine(Walk(p, dir, 12f, () =>
            {
                if (!shot && Vector3.Distance(work0, rp.WorkCenter) > 10f)
                {
                    shot = true;
                    StartCoroutine(MainShot("reaper_side", Look(rp.transform.position + Vector3.up * 0.6f,
                        Yaw(dir) + 125f, 6.5f, 2.4f)));
                }
            }));
            yield return new WaitForSeconds(2.5f);

            _report.Add($"reaper: header moved {Utils.DistanceXZ(work0, rp.WorkCenter):0.0} m");

            // Counts the carrots that can still be picked, the box contents, the seeds left, and
            // the carrot saplings within 9 m of the field's centre.
            int cutLeft = crops.Count(c => c != null && c.CanBePicked());
            int gotCarrot = inv.CountItems("$item_carrot");
            int gotMush = inv.CountItems("$item_mushroomcommon");
            int seedsLeft = inv.CountItems("$item_carrotseeds");
            int onField = PlantsNear(fieldC, 9f).Count(pl => Utils.GetPrefabName(pl.gameObject) == "sapling_carrot");
            _report.Add($"reaper: cut {rp.CutThisPass}, gathered {rp.GatheredThisPass}, left standing {cutLeft} of {crops.Count}, " +
                        $"box carrots {gotCarrot} mushrooms {gotMush}, seeds left {seedsLeft}, resown {rp.ResownThisPass} " +
                        $"({onField} saplings), player carrots {p.GetInventory().CountItems("$item_carrot") - carrots0}");
            Check(cutLeft == 0, $"reaper: every ripe carrot in its path is cut ({cutLeft} left of {crops.Count})");
            Check(gotCarrot >= crops.Count, $"reaper: the yield lands in the crop box ({gotCarrot} carrots for {crops.Count} plants)");
            Check(p.GetInventory().CountItems("$item_carrot") == carrots0, "reaper: nothing of it lands in the puller's pockets");
            Check(gotMush >= 1, $"reaper: wild mushrooms in the path are taken like with the scythe ({gotMush})");
            Check(bush != null && bush.CanBePicked(), "reaper: the raspberry bush is left alone (the scythe does not take bushes)");
            // With 36 carrots, at least 33 must be resown, and the resown count must equal both
            // the saplings found and the seeds taken from the 40 in the box.
            Check(rp.ResownThisPass >= crops.Count - 3 && onField == rp.ResownThisPass
                      && 40 - seedsLeft == rp.ResownThisPass,
                $"reaper: the same crop is sown again from the seed in the box ({rp.ResownThisPass} resown, {onField} saplings, {40 - seedsLeft} seeds used)");

            yield return StartCoroutine(MainShot("reaper_after", Look(fieldC, Yaw(dir) + 140f, 8f, 4f)));
            rp.GetComponent<Vagon>().Interact(p, false, false);
            yield return new WaitForSeconds(0.4f);
        }
    }
}
