/*
 * Keeps three equal-size arrays of zombie state so values written into the first pass through two
 * copy stages before being read. Writers fill the first array, CommitZombieInfo copies it and its
 * count into the second, SaveZombieInfo copies the second into the third, and GetZombieInfo reads
 * from the third. Commit, Save, Clear and Reset run under thisLock. ZombieData is a struct, so
 * each CopyTo copies the values.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Abducted
{
    class ZombieInfo
    {
        public struct ZombieData
        {
            public float direction;
            public Vector3 position;
            public Vector3 goodPosition;
            public Vector3 gunOffset;
            public Vector3 movement;
            public Vector3 velocity;
            public Vector3 target;
            public Vector3 start;
            public float speed;
            public float attackDistance;
            public bool isAlive;
            public bool Valid;
            public bool Lost;
            public bool addSpeed;
            public bool playerLOS;
            public float scale;
            public EnemyZombie.ZombieState zombieState;
        }
        ZombieData[] models;
        ZombieData[] models2;
        ZombieData[] models3;
        public int currentZombies1 = 0;
        public int currentZombies2 = 0;
        public int currentZombies3 = 0;
        /// <summary>
        /// Count of slots handed out by GetZombieIndex since the last Reset.
        /// </summary>
        int used;
        int size;
        private object thisLock = new object();
        public ZombieInfo(int size)
        {
            this.size = size;
            models = new ZombieData[size];
            models2 = new ZombieData[size];
            models3 = new ZombieData[size];
            for (int i = 0; i < size; i++)
            {
                models[i] = new ZombieData();
                models2[i] = new ZombieData();
                models3[i] = new ZombieData();
            }
        }
        public void Reset()
        {
            used = 0;
        }
        /// <summary>
        /// Returns 0 up to size-1 in turn, then -1 once every slot is used; e.g. size 2 gives 0, 1,
        /// -1 until Reset.
        /// </summary>
        public int GetZombieIndex()
        {
            if (used < size)
                return used++;
            return -1;
        }
        public void UpdateZombieInfo(int index, ZombieData zData)
        {
            models[index] = zData;
        }
        /// <summary>
        /// Copies the whole given array from slot 0; an array longer than the buffer makes CopyTo
        /// throw.
        /// </summary>
        public void UpdateZombieInfo(ZombieData[] zData)
        {
            zData.CopyTo(models, 0);
            currentZombies1 = 0;
        }
        public void CommitZombieInfo(bool threaded)
        {
            //this is a deep copy
            lock (thisLock)
            {
                models.CopyTo(models2, 0);
                currentZombies2 = currentZombies1;
            }
        }
        public void ClearZombieInfo(bool threaded)
        {
            lock (thisLock)
            {
                for (int i = 0; i < models.Length; i++)
                {
                    models[i].Valid = false;
                    models2[i].Valid = false;
                    models3[i].Valid = false;
                }
                currentZombies1 = 0;
                currentZombies2 = 0;
                currentZombies3 = 0;
            }
        }
        /// <summary>
        /// Invalidates and marks dead one slot in all three arrays, so it reads as invalid at every
        /// stage.
        /// </summary>
        public void ResetZombieInfo(int i)
        {
            lock (thisLock)
            {
                models[i].Valid = false;
                models2[i].Valid = false;
                models3[i].Valid = false;
                models[i].isAlive = false;
                models2[i].isAlive = false;
                models3[i].isAlive = false;
            }
        }
        public void SaveZombieInfo(bool threaded)
        {
            lock (thisLock)
            {
                models2.CopyTo(models3, 0);
                currentZombies3 = currentZombies2;
            }
        }
        /// <summary>
        /// Returns the value copied by the most recent SaveZombieInfo, not the latest write.
        /// </summary>
        public ZombieData GetZombieInfo(int index)
        {
            return models3[index];
        }
    }
}
