/*
 * Builds every pooled gameplay object at startup and keeps them in typed pools exposed as
 * properties, with a static Instance for access. Awake destroys duplicates, clears all pools, then
 * instantiates the configured counts of each prefab. Each instance and its children are injected
 * through the Reflex container before being registered. Cleanup clears every pool and runs again
 * on destroy.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Game.Gameplay.Hellmet;
using Reflex.Attributes;
using Reflex.Core;
using Reflex.Injectors;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elbevo.Game
{
    public class ObjectPool : MonoBehaviour
    {
        /// <summary>
        /// A floor for the tower count: numTowers below 40 still yields 40 towers.
        /// </summary>
        private const int MinTowers = 40;

        /// <summary>
        /// Read by InjectPooledObject while Awake fills the pools.
        /// </summary>
        [Inject] private Container container;

        [SerializeField] private int numBoxes = 100;

        /// <summary>
        /// FormerlySerializedAs keeps values that were saved under the old field name.
        /// </summary>
        [FormerlySerializedAs("numBuddies")] [SerializeField]
        private int numElbevo = 16;

        [SerializeField] private int numItems = 50;
        [SerializeField] private int numProjectiles = 20;
        [SerializeField] private int numHitScans = 64;
        [SerializeField] private int numVehicles = 16;
        /// <summary>
        /// One base manager and one base house are created per player.
        /// </summary>
        [SerializeField] private int maxPlayers = 4;
        [SerializeField] private int numTowers = 40;

        #region Prefabs

        [SerializeField] private Gameplay.BoxScript boxScript;

        [FormerlySerializedAs("buddyController")] [SerializeField]
        private HellmetController hellmetController;

        [SerializeField] private Gameplay.Item itemPrefab;
        [SerializeField] private Gameplay.ProjectileScript projectile;
        [SerializeField] private Gameplay.HitScanScript hitScan;
        [SerializeField] private Gameplay.VehicleScript vehicle;
        [SerializeField] private Gameplay.BaseManager baseManager;

        [SerializeField] private Gameplay.BaseHouse baseHouse;
        [SerializeField] private Gameplay.TowerScript towerPrefab;

        #endregion

        /// <summary>
        /// Every pool is created at field initialization, so Cleanup and Register always have an
        /// instance to work on.
        /// </summary>
        public ObjectPool<HellmetController, HellmetState> HellmetPool { get; set; } = new();
        public ObjectPool<Gameplay.BoxScript, BoxState> BoxPool { get; set; } = new();
        public ObjectPool<Gameplay.BaseManager, BaseState> BasePool { get; set; } = new();
        public ObjectPool<Gameplay.Item, ItemState> ItemPool { get; set; } = new();

        public ObjectPool<Gameplay.ProjectileScript, ProjectileState> ProjectilePool { get; set; } = new();
        public EventPool<Gameplay.HitScanScript, HitScanEvent> HitScanPool { get; set; } = new();
        public ObjectPool<Gameplay.VehicleScript, VehicleState> VehiclePool { get; set; } = new();
        public ObjectPool<Gameplay.BaseHouse, BaseState> BaseHousePool { get; set; } = new();
        public ObjectPool<Gameplay.TowerScript, TowerState> TowerPool { get; set; } = new();

        #region Lifetime

        public static ObjectPool Instance;

        public void Awake()
        {
            // A duplicate is destroyed before it creates anything. Its OnDestroy then clears only
            // its own pool objects, not those of Instance.
            if (Instance && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            
            // Start with a clean pool; registrations from a previous run must not survive.
            Cleanup();

            for (var i = 0; i < maxPlayers; i++)
            {
                var baseManager = Instantiate(this.baseManager);
                // Injection runs before Register, so objects enter the pool with their
                // dependencies already set.
                InjectPooledObject(baseManager.gameObject);
                BasePool.Register(baseManager);

                var baseHouse = Instantiate(this.baseHouse);
                InjectPooledObject(baseHouse.gameObject);
                BaseHousePool.Register(baseHouse);
            }
            
            for (var i = 0; i < numElbevo; i++)
            {
                var hellmet = Instantiate(hellmetController);
                InjectPooledObject(hellmet.gameObject);
                HellmetPool.Register(hellmet);
            }

            for (var i = 0; i < numBoxes; i++)
            {
                var boxScript = Instantiate(this.boxScript);
                InjectPooledObject(boxScript.gameObject);
                BoxPool.Register(boxScript);
            }

            for (var i = 0; i < numItems; i++)
            {
                var item = Instantiate(itemPrefab);
                InjectPooledObject(item.gameObject);
                ItemPool.Register(item);
            }

            for (var i = 0; i < numProjectiles; i++)
            {
                var projectile = Instantiate(this.projectile);
                InjectPooledObject(projectile.gameObject);
                ProjectilePool.Register(projectile);
            }

            for (var i = 0; i < numHitScans; i++)
            {
                var hitScan = Instantiate(this.hitScan);
                InjectPooledObject(hitScan.gameObject);
                HitScanPool.Register(hitScan);
            }

            for (var i = 0; i < numVehicles; i++)
            {
                var vehicle = Instantiate(this.vehicle);
                InjectPooledObject(vehicle.gameObject);
                VehiclePool.Register(vehicle);
            }

            // Example: numTowers 20 creates 40 towers, and numTowers 60 creates 60.
            for (var i = 0; i < Mathf.Max(numTowers, MinTowers); i++)
            {
                var tower = Instantiate(towerPrefab);
                InjectPooledObject(tower.gameObject);
                TowerPool.Register(tower);
            }
        }

        private void InjectPooledObject(GameObject instance)
        {
            // Injects recursively, so components on child objects receive the container too.
            GameObjectInjector.InjectRecursive(instance, container);
        }

        /// <summary>
        /// Public so callers can empty all pools outside of Awake and OnDestroy.
        /// </summary>
        public void Cleanup()
        {
            HellmetPool.Clear();
            BaseHousePool.Clear();
            BoxPool.Clear();
            BasePool.Clear();
            ItemPool.Clear();
            ProjectilePool.Clear();
            HitScanPool.Clear();
            VehiclePool.Clear();
            TowerPool.Clear();
        }

        private void OnDestroy()
        {
            Cleanup();
        }

        #endregion
    }
}
