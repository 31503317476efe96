/*
 * Example host: plays the mod loader's and the game's part over the stand-ins in stubs/. It loads
 * the mods in Mods/ beside its own files, boots the game for a second, then reads one command a
 * line from standard input and runs a frame after each. The game folder is the current directory.
 */
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;

// As the loader does: every DLL in Mods/ is loaded, then each type a MelonInfo names is created
// and initialized, all before the first frame.
List<Assembly> assemblies = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Mods"), "*.dll").Select(Assembly.LoadFrom).ToList();
List<MelonMod> mods = assemblies.SelectMany(a => a.GetCustomAttributes<MelonInfoAttribute>())
    .Select(info => (MelonMod)Activator.CreateInstance(info.SystemType)).ToList();
mods.ForEach(m => m.OnInitializeMelon());

Player_Health health = null;
for (int i = 0; i < 10; i++)
{
    if (i == 5) Page.Root = new Page("Root", Color.white);
    Frame();
}

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    string arg = words.Length > 1 ? words[1].Trim() : "";
    Console.WriteLine("> " + line.Trim());
    try
    {
        switch (words[0])
        {
            case "level":
                Player.RigManager = null;
                Frame();
                FusionSceneManager.Barcode = arg == "" ? null : arg;
                Physics.colliders.Clear();
                Box(new Vector3(0, -0.5f, 0), new Vector3(100, 1, 100));
                Transform rigRoot = new Transform(null, new Vector3());
                Transform physics = new Transform(rigRoot, new Vector3());
                RigManager rig = rigRoot.Add(new RigManager());
                rig.physicsRig = physics.Add(new PhysicsRig());
                health = physics.Add(new Player_Health());
                Player.Head = new Transform(physics, new Vector3(0, 1.7f, 0));
                Box(new Vector3(0, 0.8f, 0), new Vector3(0.5f, 1.4f, 0.5f), physics);
                Player.RigManager = rig;
                break;
            case "move": Player.RigManager.physicsRig.transform.position = Vec(arg); break;
            case "look":
                Vector3 gaze = Vec(arg);
                gaze.Normalize();
                Player.Head.forward = gaze;
                break;
            case "box":
                float[] n = Numbers(arg);
                Box(new Vector3(n[0], n[1], n[2]), new Vector3(n[3], n[4], n[5]));
                break;
            case "die": health.alive = false; break;
            case "live": health.alive = true; break;
            case "menu":
                foreach (Page page in Page.Root.Pages)
                    Console.WriteLine(page.Name + ": " + string.Join(", ", page.Functions.Keys));
                break;
            case "press": Page.Root.Pages.SelectMany(p => p.Functions).First(f => f.Key == arg).Value(); break;
            case "call":
                MethodInfo method = assemblies.Select(a => a.GetType("SpawnPointMod.SpawnPointManager")).First(t => t != null).GetMethod(arg);
                object result = method.Invoke(null, null);
                if (result != null) Console.WriteLine("= " + result);
                break;
            case "wait":
                for (float left = float.Parse(arg, CultureInfo.InvariantCulture); left > 0.05f; left -= 0.1f) Frame();
                break;
            case "where":
                Console.WriteLine($"rig {Player.RigManager.physicsRig.transform.position} checkpoint {Player.RigManager.checkpointPosition} fwd {Player.RigManager.checkpointFwd}");
                break;
            default: Console.WriteLine("unknown command"); break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + (e.InnerException ?? e).Message);
    }
    Frame();
}

// A frame: the clock goes on by 0.1 s, each mod updates, then the started coroutines step.
void Frame()
{
    Time.unscaledTime += 0.1f;
    mods.ForEach(m => m.OnUpdate());
    MelonCoroutines.Step();
}

static void Box(Vector3 center, Vector3 size, Transform parent = null) => Physics.colliders.Add(new Transform(parent, center).Add(new Collider { size = size }));

static float[] Numbers(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

static Vector3 Vec(string text)
{
    float[] n = Numbers(text);
    return new Vector3(n[0], n[1], n[2]);
}
