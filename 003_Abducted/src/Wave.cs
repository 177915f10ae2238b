/*
 * Groups zombies into a named list and answers squad-level questions for one member. It checks
 * whether a cover spot is already claimed by a teammate, marks every member as seeing the player,
 * and finds the most injured living teammate.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;

namespace Abducted
{
    class EnemySquad : List<EnemyZombie>
    {
        public string Name;

        public EnemySquad(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// Returns false when any other member's CoverPosition exactly equals the given position.
        /// The asking zombie's own claim is ignored.
        /// </summary>
        public bool CheckCover(EnemyZombie zombie, Vector3 position)
        {
            foreach (EnemyZombie ez in this)
            {
                if (zombie != ez)
                {
                    if (ez.CoverPosition == position) return false;
                }
            }
            return true;
        }

        public void SetLos()
        {
            foreach (EnemyZombie ez in this)
            {
                ez.playerLOS = true;
            }
        }

        /// <summary>
        /// Returns the other living, damaged member with the lowest Health/MaxHealth ratio, or null
        /// if there is none. On a tie, the earlier list entry wins.
        /// </summary>
        public EnemyZombie CheckSquadHealth(EnemyZombie zombie)
        {
            EnemyZombie closest = null;
            foreach (EnemyZombie ez in this)
            {
                if (zombie != ez)
                {
                    if (ez.IsAlive && ez.Health < ez.MaxHealth)
                    {
                        if (closest == null)
                        {
                            closest = ez;
                        }
                        else
                        {
                            if (ez.Health / ez.MaxHealth < closest.Health / closest.MaxHealth)
                            {
                                closest = ez;
                            }
                        }
                    }
                }
            }
            return closest;
        }


    }
}
