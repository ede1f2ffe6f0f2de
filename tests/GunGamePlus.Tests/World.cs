using System;
using System.IO;
using FishNet;
using GunGamePlus;
using GunGamePlus.Config;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GunGamePlus.Tests
{
    /// <summary>
    /// The game as the host runs it: one plug-in for the whole run, loaded as the mod loader does,
    /// and a fresh map with default settings for each test.
    /// </summary>
    public static class World
    {
        public static GunGamePlugin Plugin { get; private set; }
        static StringWriter output;

        /// <summary>What the game printed since the map was built.</summary>
        public static string Output => output.ToString();

        public static void Start()
        {
            output = new StringWriter();
            Console.SetOut(output);
            Map.Build();
            InstanceFinder.NetworkManager.StartHost();
            if (Plugin == null)
            {
                var loader = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(loader);
                Plugin = loader.AddComponent<GunGamePlugin>();
            }
            foreach (var entry in Plugin.Config.Entries) entry.BoxedValue = entry.DefaultValue;
            for (int i = 0; i < GunGameConfig.MaxWeaponSlots; i++)
                GunGameConfig.TierCategoryNames[i] = WeaponPool.GetCategoryNameForWeapon(GunGameConfig.PrimaryWeaponSlots[i].Value);
            SceneManager.LoadScene("Map1");
            Runtime.Run(12f);
        }

        /// <summary>Players join and the game runs until they are spawned and armed.</summary>
        public static ClientInstance[] Join(params string[] names)
        {
            var players = new ClientInstance[names.Length];
            for (int i = 0; i < names.Length; i++) players[i] = Map.Join(names[i]);
            Runtime.Run(2f);
            return players;
        }

        /// <summary>A shoots B with what A holds in the right hand.</summary>
        public static void Shoot(ClientInstance a, ClientInstance b, float damage)
        {
            Pickup(a).sync___get_value_objInHand().GetComponent<Weapon>().Shoot(Health(b), damage);
        }

        public static void Set(string key, string value)
        {
            foreach (var entry in Plugin.Config.Entries)
                if (entry.Key == key) entry.SetSerializedValue(value);
        }

        public static FirstPersonController Controller(ClientInstance ci) => ci.GetComponent<PlayerManager>().player;
        public static PlayerHealth Health(ClientInstance ci) => Controller(ci).GetComponent<PlayerHealth>();
        public static PlayerPickup Pickup(ClientInstance ci) => Controller(ci).GetComponent<PlayerPickup>();
        public static bool Alive(ClientInstance ci) => Controller(ci) && !Health(ci).sync___get_value_isKilled();

        /// <summary>B is caught in A's explosion.</summary>
        public static void Explode(ClientInstance a, ClientInstance b)
        {
            Health(b).SetKiller(Controller(a).transform);
            Health(b).ExplodeServer();
        }

        /// <summary>The player's character walks into the named trigger of the map.</summary>
        public static void Enter(ClientInstance ci, string trigger) =>
            Controller(ci).gameObject.SendMessage("OnTriggerEnter", GameObject.Find(trigger).GetComponent<Collider>());
        public static string InHand(ClientInstance ci) => Pickup(ci).sync___get_value_objInHand()?.name;
    }
}
