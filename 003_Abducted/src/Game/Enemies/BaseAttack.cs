using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// Base of an enemy's ranged attack (fire, lightning, plasma, ray, spawn).
    /// </summary>
    class BaseAttack
    {
        public enum RangedAttackTypes
        {
            None,
            Fire,
            FireBurst,
            Lightning,
            Plasma,
            PlasmaBurst,
            Ray,
            Spawn
        }

        /// <summary>
        /// Seconds between two shots.
        /// </summary>
        public float ShotDelay;

        public float CoolDown
        {
            get { return ShotDelay; }
        }

        /// <summary>
        /// The attack type named by a level entity ("weapontype"), None when unknown.
        /// </summary>
        public static RangedAttackTypes GetRangedAttackType(string name)
        {
            RangedAttackTypes type;
            if (Enum.TryParse(name, true, out type))
                return type;
            return RangedAttackTypes.None;
        }

        public virtual void LoadContent(ContentManager content, GraphicsDevice graphics, GameMgr gameMgr)
        {
        }

        public virtual void OnInit()
        {
        }

        public virtual void OnStart(Vector3 p1, Vector3 p2)
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual bool CanFire
        {
            get { return false; }
        }

        public virtual void Draw(Camera camera, GameTime gameTime)
        {
        }

        /// <summary>
        /// Runs the attack from start towards the player; true on the frame a shot is done.
        /// </summary>
        public virtual bool Update(EnemyZombie zombie, bool enabled, Vector3 start, Vector3 playerPosition, TimeSpan ElapsedGameTime)
        {
            return false;
        }
    }
}
