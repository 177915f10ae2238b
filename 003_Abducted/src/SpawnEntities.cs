/*
 * Provides a level entity whose members all do nothing by default: checkpoint saving and restoring
 * are empty, and the spawn and action hooks return false, so any behaviour comes from subclasses
 * that override them.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Media;
using GeometricIntersection;

namespace Abducted
{
    class SpawnEntity : LevelEntity
    {

        #region Zombie Function Emmulation
        public virtual void ZombieDied()
        {
        }
        #endregion

        /// <summary>
        /// Empty override, so this entity keeps no checkpoint state.
        /// </summary>
        public override void SetCheckPoint()
        {
        }

        public override void RestoreCheckPoint()
        {
        }

        public virtual void Start()
        {
        }

        /// <summary>
        /// Both overloads return false here; this one also takes an EnemyArenaManager.
        /// </summary>
        public virtual bool Spawn(EnemyArenaManager eam, int type, int grenadeCount, float health, float speed, float spawnDelay)
        {
            return false;
        }

        public virtual bool Spawn(int type, int grenadeCount, float health, float speed, float spawnDelay)
        {
            return false;
        }

        /// <summary>
        /// Returns false for every command and option unless overridden.
        /// </summary>
        public virtual bool Action(TriggerAction.TriggerCommand command, string option)
        {
            return false;
        }

    }
}
