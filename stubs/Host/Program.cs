// The start: stands in for the game and its mod loader. Builds the map, starts this machine as
// the host, adds GunGamePlugin to a new GameObject as the loader does, loads the first scene,
// then reads players' commands from standard input, one a line, until its end.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using GunGamePlus;
using GunGamePlus.Config;
using GunGamePlus.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        static GunGamePlugin plugin;

        public static void Main()
        {
            Map.Build();
            InstanceFinder.NetworkManager.StartHost();
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            plugin = loader.AddComponent<GunGamePlugin>();
            SceneManager.LoadScene("Map1");
            Runtime.Frame();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try { Run(words); }
                catch (CommandError ex) { Console.WriteLine("error: " + ex.Message); }
            }
        }

        sealed class CommandError : Exception { public CommandError(string message) : base(message) { } }

        static void Run(string[] w)
        {
            string Arg(int i) => i < w.Length ? w[i] : throw new CommandError($"'{w[0]}' is missing an argument");
            float Number(int i) => float.TryParse(Arg(i), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new CommandError($"'{Arg(i)}' is not a number");

            switch (w[0])
            {
                case "join":
                {
                    if (ClientInstance.playerInstances.Values.Any(c => c.PlayerNameTag == Arg(1))) throw new CommandError($"{w[1]} has joined already");
                    ClientInstance ci = Map.Join(Arg(1));
                    Runtime.Run(0.5f);
                    GameObject c = Character(ci);
                    Console.WriteLine($"{ci.PlayerNameTag} (id {ci.PlayerId}) spawned at {c.transform.position}, holding {Hand(Pickup(ci).sync___get_value_objInHand())}");
                    break;
                }
                case "shoot":
                {
                    ClientInstance a = Player(Arg(1)), b = Player(Arg(2));
                    float damage = Number(3);
                    Weapon weapon = Pickup(a)?.sync___get_value_objInHand()?.GetComponent<Weapon>();
                    if (weapon == null) throw new CommandError($"{a.PlayerNameTag} holds no weapon");
                    if (!weapon.Shoot(Health(b), damage)) Console.WriteLine($"{a.PlayerNameTag}'s {weapon.name} is empty");
                    Runtime.Frame();
                    break;
                }
                case "explode":
                {
                    ClientInstance a = Player(Arg(1)), b = Player(Arg(2));
                    Health(b).SetKiller(Character(a).transform);
                    Health(b).ExplodeServer();
                    Runtime.Frame();
                    break;
                }
                case "taser":
                {
                    ClientInstance a = Player(Arg(1)), b = Player(Arg(2));
                    Taser taser = Character(a).GetComponentsInChildren<Taser>(false).FirstOrDefault()
                        ?? throw new CommandError($"{a.PlayerNameTag} holds no taser");
                    taser.TaserEnemy(Health(b));
                    Runtime.Frame();
                    break;
                }
                case "fall": Trigger(Player(Arg(1)), "KillZone"); break;
                case "teleport": Trigger(Player(Arg(1)), "Teleporter"); break;
                case "drop": Require(Pickup(Player(Arg(1)))).RightHandDrop(); Runtime.Frame(); break;
                case "pickup":
                {
                    PlayerPickup p = Require(Pickup(Player(Arg(1))));
                    if (!p.sync___get_value_hasObjectInHand()) p.RightHandPickup(); else p.LeftHandPickup();
                    Runtime.Frame();
                    break;
                }
                case "switch": Require(Pickup(Player(Arg(1)))).SwitchWeapons(); Runtime.Frame(); break;
                case "key":
                    if (!Enum.TryParse(Arg(1), true, out KeyCode key)) throw new CommandError($"unknown key '{w[1]}'");
                    Input.Press(key);
                    Runtime.Frame();
                    break;
                case "set":
                {
                    ConfigEntryBase entry = plugin.Config.Entries.FirstOrDefault(e => e.Key.Equals(Arg(1), StringComparison.OrdinalIgnoreCase))
                        ?? throw new CommandError($"unknown setting '{w[1]}'");
                    try { entry.SetSerializedValue(Arg(2)); }
                    catch (FormatException) { throw new CommandError($"'{w[2]}' is not a value for {entry.Key}"); }
                    catch (ArgumentException) { throw new CommandError($"'{w[2]}' is not a value for {entry.Key}"); }
                    Console.WriteLine($"{entry.Key} = {entry.BoxedValue}");
                    break;
                }
                case "wait": Runtime.Run(Number(1)); break;
                case "status": Status(); break;
                case "reset": GameManager.Instance.ResetGame(); Runtime.Frame(); break;
                default: throw new CommandError($"unknown command '{w[0]}'");
            }
        }

        static ClientInstance Player(string nameOrId) =>
            ClientInstance.playerInstances.Values.FirstOrDefault(c => c.PlayerNameTag == nameOrId || c.PlayerId.ToString() == nameOrId)
            ?? throw new CommandError($"unknown player '{nameOrId}'");

        static GameObject Character(ClientInstance ci)
        {
            FirstPersonController fpc = ci.GetComponent<PlayerManager>().player;
            return fpc ? fpc.gameObject : throw new CommandError($"{ci.PlayerNameTag} has no character");
        }

        static PlayerHealth Health(ClientInstance ci) => Character(ci).GetComponent<PlayerHealth>();
        static PlayerPickup Pickup(ClientInstance ci) => Character(ci).GetComponent<PlayerPickup>();
        static T Require<T>(T value) => value ?? throw new CommandError("nothing to do that with");

        /// <summary>The player's character walks into the named trigger of the map.</summary>
        static void Trigger(ClientInstance ci, string triggerName)
        {
            GameObject character = Character(ci);
            // Only the character's components receive OnTriggerEnter, with the trigger's collider
            // as the argument; Unity would also send it to the trigger object's own scripts,
            // passing the character's collider.
            character.SendMessage("OnTriggerEnter", GameObject.Find(triggerName).GetComponent<Collider>());
            Runtime.Frame();
        }

        static string Hand(GameObject item) =>
            item == null ? "empty" : item.GetComponent<Weapon>() is Weapon w ? $"{item.name} ({w.currentAmmo} rounds)" : item.name;

        static void Status()
        {
            foreach (ClientInstance ci in ClientInstance.playerInstances.Values.OrderBy(c => c.PlayerId))
            {
                int id = ci.PlayerId;
                string head = $"{ci.PlayerNameTag} (id {id}): kills {GunGameManager.GetPlayerKillCount(id)}, tier {GunGameManager.GetCurrentTierIndex(id) + 1}";
                FirstPersonController fpc = ci.GetComponent<PlayerManager>().player;
                if (!fpc) { Console.WriteLine(head + ", no character"); continue; }
                PlayerHealth h = fpc.GetComponent<PlayerHealth>();
                PlayerPickup p = fpc.GetComponent<PlayerPickup>();
                Console.WriteLine(head +
                    $", right {Hand(p.sync___get_value_objInHand())}, left {Hand(p.sync___get_value_objInLeftHand())}" +
                    $", health {h.sync___get_value_health():0}, {(h.sync___get_value_isKilled() ? "dead" : "alive")}" +
                    $", {(GunGameRespawnManager.IsPlayerInvulnerable(id) ? "invulnerable" : "vulnerable")}" +
                    $", {(fpc.CanMoveNow ? "can move" : "cannot move")}" +
                    $", at {fpc.transform.position} facing {fpc.transform.eulerAngles.y:0}");
            }
            Console.WriteLine("ladder: " + string.Join(", ", Enumerable.Range(0, GunGameConfig.GetActiveTierCount()).Select(t =>
                $"{t + 1} {GunGameConfig.GetCategoryNameForTier(t)} {GunGameConfig.GetPrimaryWeaponName(t)}" +
                (GunGameConfig.GetSecondaryWeaponName(t) == "None" ? "" : "+" + GunGameConfig.GetSecondaryWeaponName(t)))));
            FirstPersonController local = ClientInstance.Instance ? ClientInstance.Instance.GetComponent<PlayerManager>().player : null;
            Camera main = GameObject.Find("Main Camera")?.GetComponent<Camera>();
            Console.WriteLine("camera: " + (local && local.playerCamera.enabled ? $"{ClientInstance.Instance.PlayerNameTag}'s player camera"
                : main != null && main.enabled ? "Main Camera" : "none"));
            var items = UnityEngine.Object.FindObjectsOfType<ItemBehaviour>().Where(i => i.transform.parent == null).ToList();
            Console.WriteLine("items in the map: " + (items.Count == 0 ? "none" : string.Join(", ", items.Select(i => $"{i.name} at {i.transform.position}"))));
        }
    }
}
