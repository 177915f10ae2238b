/*
 * Pools SoundEffect instances for each loaded sound and starts, stops and re-volumes them mostly
 * through GameMgr's queue calls. SoundManager keeps a static registry that maps content names to
 * integer ids, and each id indexes one SoundInstanceManager. Looped sounds move instance indices
 * through idle, playing and stopped lists, so callers get an instance id they can later stop or
 * re-volume. One-shot sounds cycle through their instances in order instead. A separate fixed list
 * of SoundEntity objects is filled with AddSound and flushed by CommitSoundList, which matches
 * each entity's play state to its wanted volume.
 */
namespace Abducted
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;

    internal class SoundInstanceManager
    {
        /// <summary>
        /// Records an instance index that has been moved to the stopped list, waiting to return to
        /// idle.
        /// </summary>
        private struct SoundEntry
        {
            public int id;

            public int count;

            public SoundEntry(int id)
            {
                this.id = id;
                this.count = 0;
            }

            public void Increment() { this.count++; }
        }

        /// <summary>
        /// Next slot to try for one-shot sounds, wrapping back to zero after the last instance.
        /// </summary>
        private int index;

        private SoundEffectInstance[] instances;

        private SoundEffect Sound;

        /// <summary>
        /// playing, idle and stopped are created only for looped sounds and stay null otherwise,
        /// which is how each method picks its branch.
        /// </summary>
        private List<int> playing;

        private List<int> idle;

        private List<SoundEntry> stopped;

        private int startCount;

        private int stopCount;

        public SoundInstanceManager(SoundEffect sound, bool isLooped, int instanceCount)
        {
            this.Sound = sound;
            this.instances = new SoundEffectInstance[instanceCount];

            if (isLooped)
            {
                idle = new List<int>(instanceCount);
                playing = new List<int>(instanceCount);
                // In the usual cycle an index moves idle, then playing, then stopped, then back to
                // idle once the instance reports Stopped.
                stopped = new List<SoundEntry>(instanceCount);
            }

            for (var i = 0; i < instanceCount; i++)
            {
                instances[i] = sound.CreateInstance();
                instances[i].IsLooped = isLooped;
                if (isLooped)
                {
                    // Every looped instance starts idle, so the first instanceCount calls to Play
                    // can each get one.
                    idle.Add(i);
                }
            }

            index = 0;
        }

        public int Play(GameMgr gameMgr) { return Play(gameMgr, 1f); }

        public int Play(GameMgr gameMgr, float volume)
        {
            if (idle != null)
            {
                // A stopped entry rejoins idle only once its instance itself reports Stopped; i--
                // rechecks the element that RemoveAt shifted into slot i.
                for (var i = 0; i < stopped.Count; i++)
                {
                    if (instances[stopped[i].id].State == SoundState.Stopped)
                    {
                        idle.Add(stopped[i].id);
                        stopped.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        stopped[i].Increment();
                    }
                }

                if (idle.Count > 0)
                {
                    var id = idle[0];
                    idle.RemoveAt(0);
                    playing.Add(id);
                    // An idle instance that is not in the Stopped state is still moved to playing
                    // and its id returned, but nothing is queued for it.
                    if (instances[id].State == SoundState.Stopped)
                    {
                        gameMgr.QueueSoundEffect(instances[id], volume);
                    }
                    startCount++;
                    return id;
                }
            }
            else if (instances[index].State == SoundState.Stopped)
            {
                // Only the slot at index is checked; if it is still playing, the method returns -1
                // and index does not advance. With 4 instances and index 3, slot 3 is queued and
                // index wraps to 0.
                var returnId = index;
                gameMgr.QueueSoundEffect(instances[index], volume);
                index++;
                if (index >= instances.Length)
                {
                    index = 0;
                }

                return returnId;
            }

            // -1 means no idle looped instance, or the current one-shot slot is busy.
            return -1;
        }

        public void SetVolume(GameMgr gameMgr, int id, float volume) { gameMgr.QueueSoundVolume(instances[id], volume); }

        /// <summary>
        /// A negative id stops every playing instance and returns false if any stop call failed;
        /// otherwise only the given instance is stopped.
        /// </summary>
        public bool Stop(GameMgr gameMgr, int id)
        {
            if (id < 0)
            {
                var result = true;

                for (var i = 0; i < playing.Count; i++)
                {
                    var playingId = playing[i];
                    if (instances[playingId].State == SoundState.Playing)
                    {
                        // A failed stop leaves the id in playing and skips the i--, so a later
                        // call can retry it.
                        if (!gameMgr.StopSoundEffect(instances[playingId]))
                        {
                            result = false;
                            continue;
                        }
                    }
                    // Instances that are not in the Playing state, such as paused or finished
                    // ones, are moved to stopped without a stop call.
                    playing.RemoveAt(i);
                    stopped.Add(new SoundEntry(playingId));
                    i--;
                }

                return result;
            }
            else if (stopped != null)
            {
                if (!gameMgr.StopSoundEffect(instances[id]))
                {
                    return false;
                }
                // Removing an id that is not in playing does nothing, but the id is still added to
                // stopped.
                playing.Remove(id);
                stopped.Add(new SoundEntry(id));
                stopCount++;
                return true;
            }

            // One-shot sounds keep no bookkeeping, so this returns false for an instance already
            // stopped.
            return instances[id].State != SoundState.Stopped && gameMgr.StopSoundEffect(instances[id]);
        }

        /// <summary>
        /// Stops instances directly instead of through GameMgr, and moves every looped id from
        /// playing to stopped.
        /// </summary>
        public void Stop()
        {
            if (playing != null)
            {
                while (playing.Count > 0)
                {
                    var id = playing[0];
                    if (instances[id].State == SoundState.Playing)
                    {
                        instances[id].Stop();
                    }
                    playing.RemoveAt(0);
                    stopped.Add(new SoundEntry(id));
                }
            }
            else
            {
                for (var i = 0; i < instances.Length; i++)
                {
                    if (instances[i].State == SoundState.Playing)
                    {
                        instances[i].Stop();
                    }
                }
            }
        }

        /// <summary>
        /// For looped sounds only instances in the playing list are paused; for one-shot sounds
        /// every playing instance is.
        /// </summary>
        public void Pause(GameMgr gameMgr)
        {
            if (playing != null)
            {
                for (var i = 0; i < playing.Count; i++)
                {
                    if (instances[playing[i]].State == SoundState.Playing)
                    {
                        instances[playing[i]].Pause();
                    }
                }
            }
            else
            {
                for (var i = 0; i < instances.Length; i++)
                {
                    if (instances[i].State == SoundState.Playing)
                    {
                        instances[i].Pause();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors Pause, resuming only instances whose state is Paused.
        /// </summary>
        public void Resume(GameMgr gameMgr)
        {
            if (playing != null)
            {
                for (var i = 0; i < playing.Count; i++)
                {
                    if (instances[playing[i]].State == SoundState.Paused)
                    {
                        instances[playing[i]].Resume();
                    }
                }
            }
            else
            {
                for (var i = 0; i < instances.Length; i++)
                {
                    if (instances[i].State == SoundState.Paused)
                    {
                        instances[i].Resume();
                    }
                }
            }
        }
    }

    internal class SoundManager
    {
        /// <summary>
        /// Maps content names to ids; an id is the position of its manager in Sounds.
        /// </summary>
        private static Dictionary<string, int> SoundsIDs = new Dictionary<string, int>();

        private static List<SoundInstanceManager> Sounds = new List<SoundInstanceManager>();

        /// <summary>
        /// Holds the looped managers again, so the global Stop, Pause and Resume touch only looped
        /// sounds.
        /// </summary>
        private static List<SoundInstanceManager> LoopedSounds = new List<SoundInstanceManager>();

        /// <summary>
        /// Holds at most 10 entities per commit; soundCount1 counts the ones filled so far.
        /// </summary>
        private static SoundEntity[] SoundList1 = new SoundEntity[10];

        private static int soundCount1;

        public static void Reset()
        {
            // After Reset, ids restart at zero because new ids come from Sounds.Count.
            SoundsIDs.Clear();
            Sounds.Clear();
            LoopedSounds.Clear();
        }

        public static void Clear() { SoundList1 = null; soundCount1 = 0; }

        public static void AddSound(SoundEntity sound)
        {
            // Entities added past the tenth are silently dropped.
            if (soundCount1 >= SoundList1.Length)
            {
                return;
            }
            SoundList1[soundCount1] = sound;
            soundCount1++;
        }

        /// <summary>
        /// Compares each queued entity's wanted volume with its state: a positive volume starts a
        /// stopped entity, zero or below stops a playing one, and otherwise the volume is resent
        /// only when it differs from the last one sent by more than 0.05.
        /// </summary>
        public static void CommitSoundList(GameMgr gameMgr)
        {
            for (int i = 0; i < soundCount1; i++)
            {
                // Play any sounds that are not playing but should be.
                if (SoundList1[i].soundState == SoundEntity.SoundState.Stopped && SoundList1[i].volume > 0)
                {
                    SoundList1[i].soundState = SoundEntity.SoundState.Playing;
                    gameMgr.QueueSoundEffect(SoundList1[i].instance, SoundList1[i].volume);
                }
                // Stop any sounds that are playing but shouldn't be.
                else if (SoundList1[i].soundState == SoundEntity.SoundState.Playing && SoundList1[i].volume <= 0)
                {
                    SoundList1[i].soundState = SoundEntity.SoundState.Stopped;
                    gameMgr.StopSoundEffect(SoundList1[i].instance);
                }
                // Update any sound that has changed volume significantly
                else if (SoundList1[i].volume > 0 && Math.Abs(SoundList1[i].volume - SoundList1[i].currentVolume) > 0.05f)
                {
                    gameMgr.QueueSoundVolume(SoundList1[i].instance, SoundList1[i].volume);
                    SoundList1[i].currentVolume = SoundList1[i].volume;
                }
                SoundList1[i].queued = false;
            }
            // Resetting the count means the list must be filled again before every commit.
            soundCount1 = 0;
        }

        public static int AddSound(ContentManager content, string name) { return AddSound(content, name, false); }

        /// <summary>
        /// Sounds get 4 instances unless a count is given.
        /// </summary>
        public static int AddSound(ContentManager content, string name, bool isLooped) { return AddSound(content, name, 4, isLooped); }

        public static int AddSound(ContentManager content, string name, int instances, bool isLooped)
        {
            System.Int32 id;
            // A name already loaded returns its first id, even if the instances or isLooped values
            // differ from the first call.
            if (SoundsIDs.TryGetValue(name, out id))
            {
                return id;
            }

            id = Sounds.Count;
            SoundsIDs.Add(name, id);

            var sound = content.Load<SoundEffect>(name);
            var manager = new SoundInstanceManager(sound, isLooped, instances);
            Sounds.Add(manager);

            if (isLooped)
            {
                LoopedSounds.Add(manager);
            }

            return id;
        }

        public static int Play(GameMgr gameMgr, int id) { return Sounds[id].Play(gameMgr); }

        public static int Play(GameMgr gameMgr, int id, float volume) { return Sounds[id].Play(gameMgr, volume); }

        /// <summary>
        /// Works on squared distances: below min the result is 1, at or beyond max it is 0. With
        /// min 2, max 10 and a distance of 5, it returns 1 - (25 - 4) / 100 = 0.79.
        /// </summary>
        public static float Volume(Vector3 source, Vector3 target, float min, float max)
        {
            var distance = Vector3.DistanceSquared(source, target);
            var minSquared = min * min;
            var maxSquared = max * max;

            if (distance < minSquared)
            {
                return 1;
            }
            else if (distance < maxSquared)
            {
                return 1 - (distance - minSquared) / maxSquared;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Passes -1 so every playing instance of this sound is stopped.
        /// </summary>
        public static bool Stop(GameMgr gameMgr, int id) { return Sounds[id].Stop(gameMgr, -1); }

        public static bool Stop(GameMgr gameMgr, int id, int instanceId) { return Sounds[id].Stop(gameMgr, instanceId); }

        public static void SetVolume(GameMgr gameMgr, int id, int instanceId, float volume) { Sounds[id].SetVolume(gameMgr, instanceId, volume); }

        public static void Stop() { for (var i = 0; i < LoopedSounds.Count; i++) { LoopedSounds[i].Stop(); } }

        public static void Pause(GameMgr gameMgr) { for (var i = 0; i < LoopedSounds.Count; i++) { LoopedSounds[i].Pause(gameMgr); } }

        public static void Resume(GameMgr gameMgr) { for (var i = 0; i < LoopedSounds.Count; i++) { LoopedSounds[i].Resume(gameMgr); } }
    }
}
