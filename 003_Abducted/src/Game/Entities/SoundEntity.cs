/*
 * Builds an ambient sound from a level entity's key values and loads its effect instance. It
 * registers the sound with the game's ambient and entity lists and with the BSP leaf that holds
 * its origin. Each Update works out the volume heard at the camera and queues the entity with
 * SoundManager once. Further updates while queued only raise that volume. PlaySound and StopSound
 * only decide whether the computed volume is zero, while pausing acts on the instance directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using BSPLoader;

namespace Abducted
{
    /// <summary>
    /// A level's ambient sound (ambient_generic): heard near its origin while its leaf is in view,
    /// louder as the camera comes closer. SoundManager starts and stops it from the volume set here.
    /// </summary>
    class SoundEntity : BaseEntity
    {
        public enum SoundState
        {
            Stopped,
            Playing
        }

        /// <summary>
        /// These are spawnflags bits: 16 keeps the sound silent until PlaySound, and 32 makes it
        /// play once instead of looping.
        /// </summary>
        const int StartSilent = 16;
        const int NotLooped = 32;

        public SoundEffectInstance instance;
        public SoundState soundState = SoundState.Stopped;
        public float volume;
        public float currentVolume;
        public bool queued;

        float maxVolume = 1.0f;
        float radius = 1250.0f;
        bool enabled = true;

        public SoundEntity(GameMgr gameMgr, ContentManager content, Level.Entity entity)
        {
            entityType = EntityTypes.SoundEntity;
            List<string> value;
            if (entity.keyvalues.TryGetValue("targetname", out value))
                name = value[0];
            if (entity.keyvalues.TryGetValue("origin", out value))
                position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(value[0]));
            if (entity.keyvalues.TryGetValue("health", out value))
                maxVolume = BSPConvert.ToSingle(value[0]) / 10.0f;
            if (entity.keyvalues.TryGetValue("radius", out value))
                radius = BSPConvert.ToSingle(value[0]);
            int spawnFlags = 0;
            if (entity.keyvalues.TryGetValue("spawnflags", out value))
                spawnFlags = BSPConvert.ToInt32(value[0]);
            enabled = (spawnFlags & StartSilent) == 0;

            // The message key is required; if it is missing, the dictionary lookup throws.
            string sound = entity.keyvalues["message"][0];
            instance = content.Load<SoundEffect>("Sounds/" + Path.GetFileNameWithoutExtension(sound)).CreateInstance();
            instance.IsLooped = (spawnFlags & NotLooped) == 0;

            gameMgr.AmbientSounds.Add(this);
            gameMgr.Entities.Add(this);
            CollisionRoutines.PointInLeaf(gameMgr.Level, 0, position).entities.Add(this);
        }

        public void PlaySound()
        {
            enabled = true;
        }

        public void StopSound()
        {
            enabled = false;
        }

        /// <summary>
        /// Sets the volume heard from the camera and hands the sound to SoundManager for this frame.
        /// </summary>
        public void Update(GameMgr gameMgr, float elapsed, Vector3 cameraPosition)
        {
            // SoundManager.Volume receives a quarter of the radius and the full radius as its two
            // distances. With the default 1250 these are 312.5 and 1250.
            float heard = enabled ? maxVolume * SoundManager.Volume(cameraPosition, position, radius / 4, radius) : 0;
            // When Update runs more than once before the queue is handled, the loudest heard
            // volume wins.
            if (queued)
            {
                volume = Math.Max(volume, heard);
                return;
            }
            volume = heard;
            queued = true;
            SoundManager.AddSound(this);
        }

        public void PauseGame()
        {
            // Only a playing instance is paused and only a paused one is resumed, so a stopped
            // sound stays stopped through a game pause.
            if (instance.State == Microsoft.Xna.Framework.Audio.SoundState.Playing)
                instance.Pause();
        }

        public void ResumeGame()
        {
            if (instance.State == Microsoft.Xna.Framework.Audio.SoundState.Paused)
                instance.Resume();
        }
    }
}
