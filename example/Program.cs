// The start: does the host's part. It runs the BepInEx chainloader on the built Jotunn and Wolfborn
// assemblies, starts the world through the game stand-in, then reads one command a line from standard
// input, plays the player's part and steps frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

// Length of one simulated frame in seconds. Steps passes it to EngineLoop.Step, and wait uses it
// to turn seconds into frames, so "wait 1" runs 4 frames.
const float Frame = 0.25f;
string bin = AppContext.BaseDirectory;
// A fixed seed makes every Random.value draw the same from run to run when the same commands come
// in.
UnityEngine.Random.InitState(1);
// The current directory is the game root, so config files go under ./BepInEx/config there. Start
// orders plug-ins by their BepInDependency attributes, so the order of the paths does not decide
// which plug-in starts first. Adding the plug-ins to the manager object runs their Awake, so
// Jotunn's Harmony postfix on ZNetScene.Awake is already in place when the world starts.
Chainloader.Start(Directory.GetCurrentDirectory(), Path.Combine(bin, "Jotunn.dll"), Path.Combine(bin, "Wolfborn.dll"));
Game.StartWorld();
// The player is looked up once. Every command after this moves, equips or acts through this
// reference.
Player player = Player.m_localPlayer;
// Snapshot taken before the first command, so effects that already exist after world start are not
// reported as new.
var effects = new HashSet<GameObject>(Effects());

string line;
// The loop ends at end of input (ReadLine gives null) or when Run returns false, which only quit
// does.
while ((line = Console.ReadLine()) != null)
{
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines whose first word starts with # are skipped without being echoed.
    if (a.Length == 0 || a[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    try
    {
        if (!Run(a)) break;
    }
    catch (IndexOutOfRangeException)
    {
        Console.WriteLine("error: missing argument");
    }
    catch (Exception e)
    {
        // Parse failures, the ArgumentExceptions thrown by the commands and anything else are
        // printed, and reading goes on with the next line.
        Console.WriteLine($"error: {e.Message}");
    }
    // Runs after every command, including ones that failed. Effects present now but not in the
    // last snapshot are printed as new.
    foreach (GameObject go in Effects().Where(go => !effects.Contains(go))) Console.WriteLine($"  + effect {go.name} at {go.transform.position}");
    // A destroyed GameObject compares equal to null through UnityEngine.Object's == operator while
    // it is still held in the set. Its name can still be read because the stub keeps the name on
    // destroyed objects.
    foreach (GameObject go in effects.Where(go => go == null)) Console.WriteLine($"  - effect {go.name} gone");
    effects = new HashSet<GameObject>(Effects());
}

// Runs one parsed command and returns true to keep reading, or false to stop. Unknown words throw,
// and the caller prints the error.
bool Run(string[] a)
{
    switch (a[0])
    {
        case "spawn":
            GameObject prefab = ZNetScene.instance.GetPrefab(a[1]) ?? throw new ArgumentException("no prefab " + a[1]);
            // This overload places the copy before its components get Awake, so Awake already sees
            // the spot 5 units in front of the player.
            GameObject spawned = Object.Instantiate(prefab, player.transform.position + player.transform.forward * 5f, Quaternion.identity);
            // The extra argument counts stars, and the level is one more: "spawn X 2" calls
            // SetLevel(3). Look prints GetLevel() - 1, giving back 2.
            if (a.Length > 2) spawned.GetComponent<Character>().SetLevel(int.Parse(a[2]) + 1);
            Steps(2);
            Console.WriteLine($"spawned {a[1]} id {Id(spawned)}");
            break;
        case "tame":
            Tameable tameable = Find(a[1]).GetComponent<Tameable>() ?? throw new ArgumentException(a[1] + " can't be tamed");
            tameable.Tame();
            if (a.Length > 2) tameable.SetText(a[2]);
            tameable.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
            Steps(1);
            Console.WriteLine($"tamed {a[1]}, following the player");
            break;
        case "walk":
            // Moves in strides of 2 with one frame after each, and the last stride is shortened.
            // "walk 5" moves 2, 2 and 1 over 3 frames. A distance of 0 or less moves nothing and
            // runs no frame.
            for (float walked = 0f, total = float.Parse(a[1]); walked < total; walked += 2f)
            {
                player.transform.position += player.transform.forward * Math.Min(2f, total - walked);
                Steps(1);
            }
            Console.WriteLine($"player at {player.transform.position}");
            break;
        case "far":
            // Unlike walk, this is one jump followed by a single frame, so nothing runs at the
            // points in between.
            player.transform.position += player.transform.forward * float.Parse(a[1]);
            Steps(1);
            Console.WriteLine($"player at {player.transform.position}");
            break;
        case "wait":
            // Frames are rounded up. "wait 1.1" gives ceil(4.4) = 5 frames, which is 1.25 s of
            // game time.
            Steps((int)Math.Ceiling(float.Parse(a[1]) / Frame));
            Console.WriteLine($"waited {a[1]} s");
            break;
        case "hit":
        case "bite":
            // Argument layout: "hit <target> <damage> [item]" versus "bite <attacker> <target>
            // <damage>".
            Character attacker = a[0] == "hit" ? player : Find(a[1]);
            Character target = Find(a[a[0] == "hit" ? 1 : 2]);
            float damage = float.Parse(a[a[0] == "hit" ? 2 : 3]);
            // Only hit equips. With an item argument its ItemData is equipped first, otherwise
            // null is passed. An unknown item name throws before any damage is done.
            if (a[0] == "hit") player.EquipItem(a.Length > 3 ? (ObjectDB.instance.GetItemPrefab(a[3]) ?? throw new ArgumentException("no item " + a[3])).GetComponent<ItemDrop>().m_itemData : null);
            float before = target.GetHealth();
            target.Damage(new HitData { m_damage = new DamageTypes { m_damage = damage }, m_attacker = attacker.GetZDOID() });
            Steps(1);
            // If the target was destroyed during the frame it compares equal to null, and the id
            // typed on the line is printed instead of its health.
            Console.WriteLine(target == null ? $"{a[a[0] == "hit" ? 1 : 2]} is dead and gone" : $"health {before:F0} -> {target.GetHealth():F0}");
            break;
        case "look":
            Look(Instance(a[1]));
            break;
        case "gpu":
            SystemInfo.graphicsDeviceType = Enum.Parse<GraphicsDeviceType>(a[1]);
            Steps(1);
            Console.WriteLine($"graphics device {SystemInfo.graphicsDeviceType}");
            break;
        // The when guard sends a bare "build" here and "build <name>" to the next case, so this
        // case must stay above that one.
        case "build" when a.Length == 1:
            // The map is turned around to category value to name, so Jotunn categories print by
            // name. Built-in ones are not in the map and fall back to the enum's own text.
            var categories = PieceManager.Instance.GetPieceCategories().ToDictionary(p => p.Value, p => p.Key);
            foreach (Piece piece in HammerPieces())
            {
                string costs = string.Join(", ", piece.m_resources.Select(r => $"{Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)} x{r.m_amount}"));
                Console.WriteLine($"{piece.name}: {Localization.instance.Localize(piece.m_name)} [{(categories.TryGetValue(piece.m_category, out string c) ? c : piece.m_category.ToString())}] {costs}");
            }
            break;
        case "build":
            // Matched against the prefab's GameObject name, the first word of each listing line,
            // not the localized m_name.
            Piece chosen = HammerPieces().FirstOrDefault(p => p.name == a[1]) ?? throw new ArgumentException("no piece " + a[1]);
            GameObject built = Object.Instantiate(chosen.gameObject, player.transform.position + player.transform.forward * 3f, Quaternion.identity);
            Steps(1);
            Console.WriteLine($"built {a[1]} id {Id(built)} at {built.transform.position}");
            break;
        case "use":
            Interactable interactable = Instance(a[1]).GetComponent<Interactable>() ?? throw new ArgumentException(a[1] + " can't be used");
            bool used = interactable.Interact(player, false, false);
            Steps(1);
            Console.WriteLine($"used {a[1]}: {used}");
            break;
        case "scene":
            foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            {
                GameObject go = ZNetScene.instance.FindInstance(zdo.m_uid);
                Console.WriteLine($"  {zdo.m_uid} {(go != null ? go.name : "(unloaded)")} at {zdo.GetPosition()}");
            }
            foreach (GameObject go in Effects()) Console.WriteLine($"  effect {go.name} at {go.transform.position}{(go.activeSelf ? "" : " (hidden)")}");
            break;
        case "quit":
            // Destroy only queues the object, and the stub carries it out at the end of the next
            // Step. The frame therefore runs first, so the plug-ins' OnDestroy has happened before
            // the patches are counted.
            Object.Destroy(Chainloader.ManagerObject);
            Steps(1);
            foreach (string guid in Chainloader.Plugins.Keys)
            {
                // Counts methods whose patch owners include the plug-in GUID. Patches made under a
                // Harmony id other than the GUID are not counted.
                int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(guid));
                Console.WriteLine($"{guid}: {left} patched method(s) left");
            }
            return false;
        default:
            throw new ArgumentException("unknown command " + a[0]);
    }
    return true;
}

void Steps(int frames)
{
    for (int i = 0; i < frames; i++) EngineLoop.Step(Frame);
}

// Pairs the typed number with ZNet.instance.GetUID(), so only objects created under that UID can
// be found by number.
GameObject Instance(string id) => ZNetScene.instance.FindInstance(new ZDOID(ZNet.instance.GetUID(), uint.Parse(id))) ?? throw new ArgumentException("no object with id " + id);
Character Find(string id) => Instance(id).GetComponent<Character>() ?? throw new ArgumentException(id + " is no creature");
string Id(GameObject go) => go.GetComponent<ZNetView>().GetZDO().m_uid.ToString();
IEnumerable<Piece> HammerPieces() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>());

// Effects: spawned copies that are no networked object of their own.
IEnumerable<GameObject> Effects() => EngineLoop.Objects.Where(go => go.name.EndsWith("(Clone)") && go.GetComponentsInChildren<ZNetView>().Length == 0
    && (go.transform.parent == null || go.transform.parent.GetComponent<ZNetView>() != null));

// Creatures get the full report and other Hoverables only name and hover text. An object with
// neither prints nothing.
void Look(GameObject go)
{
    if (go.GetComponent<Character>() is Character c)
    {
        Console.WriteLine($"  name: {c.GetHoverName()}");
        // With no Tameable the ?. chain yields null, and the line ends after "hover:". Multi-line
        // hover text is joined with " | ".
        Console.WriteLine($"  hover: {c.GetComponent<Tameable>()?.GetHoverText().Replace("\n", " | ")}");
        Console.WriteLine($"  health {c.GetHealth():F0}/{c.GetMaxHealth():F0}, stars {c.GetLevel() - 1}, scale {go.transform.localScale.x:F3}");
        var block = new MaterialPropertyBlock();
        // Reads the property block of the first Renderer in the hierarchy, inactive ones included.
        go.GetComponentsInChildren<Renderer>(true)[0].GetPropertyBlock(block);
        Console.WriteLine($"  fur colour {block.GetColor("_Color")}");
        // GetHudGui may return nothing for a creature with no HUD, and then the icon counts as
        // absent.
        Transform icon = EnemyHud.instance.GetHudGui(c)?.transform.Find("WolfbornHUDIcon");
        Console.WriteLine(icon != null && icon.gameObject.activeSelf ? $"  HUD icon at {icon.localPosition}, sprite {(icon.GetComponent<UnityEngine.UI.Image>().sprite != null ? "loaded" : "none")}" : "  HUD icon: none");
        Character seen = c.GetComponent<MonsterAI>()?.GetTargetCreature();
        Console.WriteLine($"  AI target: {(seen != null ? seen.GetHoverName() + " " + Id(seen.gameObject) : "none")}");
    }
    else if (go.GetComponent<Hoverable>() is Hoverable h)
    {
        Console.WriteLine($"  name: {h.GetHoverName()}");
        Console.WriteLine($"  hover: {h.GetHoverText()}");
    }
}
