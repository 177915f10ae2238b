/*
 * BaseSprite is a positioned level entity backed by a particle system allocated by name from the
 * game's particle manager, and Draw keeps one particle alive in that system. Draw adds that
 * particle when none exists or the age check fails, and otherwise refreshes its age. CreateSprite
 * reads a map entity's key values, with model and origin required and scale, framerate and axis
 * optional. It matches the model name exactly, then either builds a lightning sprite and places it
 * in the level's leaf node, or passes a texture, shader and sizes to SpriteManager.AddSprite;
 * unmatched names create nothing. SpawnPointGroup is a list of spawn entities paired with a squad.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Particle3D;

namespace Abducted
{
    class BaseSprite : BaseEntity
    {
        /// <summary>
        /// Particle type codes checked against particle.ParticleType in Draw; a system of any other
        /// type gets no particle.
        /// </summary>
        const int BillboardParticle = 0;
        const int AnchoredBillboardParticle = 2;

        protected IBaseParticle particle;
        
        /// <summary>
        /// Counted down by frame time in Draw and reset to delay whenever a particle is added.
        /// </summary>
        protected float elapsed;
        /// <summary>
        /// Endpoints of the anchored billboard, placed length units above and below the position.
        /// </summary>
        protected Vector3[] anchors = new Vector3[2];
        protected float length = 8.0f;
        protected float delay = 1.0f;
        protected float scale = 1.0f;
        /// <summary>
        /// Slot of the live particle in the system; -1 means none yet, so the first Draw adds one.
        /// </summary>
        int index = -1;

        public BaseSprite(string name, Vector3 origin, GameMgr game)
        {
            particle = game.ParticleMgr.AllocateParticle(name);
            entityType = (int)ModelEntity.EntityTypes.Sprite;
            position = origin;
            elapsed = 0;
        }

        public static void CreateSprite(GameMgr gameMgr, SpriteManager spriteManager, GameLevel gameLevel, BSPLoader.Level.Entity entity, ContentManager content)
        {
            // Keys hold lists of values, and only the first value of each is used.
            string spriteName = entity.keyvalues["model"][0];
            string originString = entity.keyvalues["origin"][0];
            Vector3 position = BSPLoader.BSPConvert.ConvertVector3(BSPLoader.BSPConvert.ConvertToVector3(originString));
            Vector3 axis = Vector3.Zero;
            float rate = 1.0f;

            float scale = 1.0f;
            if (entity.keyvalues.ContainsKey("scale"))
            {
                string axisString = entity.keyvalues["scale"][0];
                scale = BSPLoader.BSPConvert.ToSingle(axisString);
            }
            if (entity.keyvalues.ContainsKey("framerate"))
            {
                string rateString = entity.keyvalues["framerate"][0];
                rate = BSPLoader.BSPConvert.ToSingle(rateString);
            }

            // The axis value holds two points separated by a comma and a space. For "0 0 0, 0 0
            // 64" the comma is at index 5, so pointsA is "0 0 0" and pointsB is "0 0 64"; the
            // sprite then sits at their converted midpoint, and axis points from B toward A.
            if (entity.keyvalues.ContainsKey("axis"))
            {
                string axisString = entity.keyvalues["axis"][0];
                int index = axisString.IndexOf(',');
                string pointsA = axisString.Substring(0, index);
                string pointsB = axisString.Substring(index + 2, axisString.Length - index - 2);
                position = BSPLoader.BSPConvert.ConvertVector3(BSPLoader.BSPConvert.ConvertToVector3(pointsA));
                Vector3 pointB = BSPLoader.BSPConvert.ConvertVector3(BSPLoader.BSPConvert.ConvertToVector3(pointsB));

                axis = Vector3.Normalize(position - pointB);
                position = (position + pointB) / 2;
            }
            // Lightning gets its own sprite object, added to the leaf that contains its position,
            // found by walking from node 0; with a null level it is loaded but never placed.
            if (spriteName == "materials/cf_textures/lightning.vmt")
            {
                BaseSprite lightningSprite = new LightningSprite("skyLightning", position, gameMgr);
                ((LightningSprite)lightningSprite).LoadContent(content, gameMgr);
                if (gameLevel == null) return;
                GameNode lightningNode = CollisionRoutines.PointInLeaf(gameLevel, 0, position);
                lightningNode.entities.Add(lightningSprite);
            }
            else
            {
                // Names are compared case-sensitively, which is why two spellings of the same
                // flame path are listed.
                if (spriteName == "materials/cf_textures/fire1.vmt" ||
                    spriteName == "materials/Sprites/flame01.vmt" || spriteName == "materials/sprites/flame01.vmt")
                {
                    spriteManager.AddSprite(gameLevel, content, "particles/fireplace", "effects/AnimatedSpriteShader", position, scale, rate, 15, 7);
                }
                else if (spriteName == "materials/cf_textures/torch.vmt")
                {
                    spriteManager.AddSprite(gameLevel, content, "particles/greenflames", "effects/AnimatedSpriteShader", position, scale, rate, 15, 7);
                }
                else if (spriteName == "sprites/glow01.spr" || spriteName == "materials/cf_textures/glow01.vmt" || spriteName == "materials/Sprites/glow1.vmt")
                {
                    // Glow sprites are drawn at 1.5 times the map scale.
                    spriteManager.AddSprite(gameLevel, content, "particles/glow1", "effects/SpriteShader", position, scale * 1.5f, rate, 1, 1);
                }
                else if (spriteName == "materials/cf_textures/candleflame2.vmt")
                {
                    // Candle flames ignore the map scale and use a fixed 0.5.
                    spriteManager.AddSprite(gameLevel, content, "particles/candleflame", "effects/AnimatedSpriteShader", position, 0.5f, rate, 4, 4);
                }
                else if (spriteName == "cf_textures/xlightray.vmt")
                {
                    // Only this call passes the axis computed above, with a fixed size of 6 in
                    // place of scale.
                    spriteManager.AddSprite(gameLevel, content, "particles/lightray", "particles/AnchoredBillboardShader4", position, axis, 6, rate, 1, 1);
                }
            }
        }

        public virtual void Draw(GameMgr gameMgr, Camera camera, TimeSpan gameTime)
        {
            elapsed -= (float)gameTime.TotalSeconds;

            bool newIndex = false;
            // A new particle is needed when none has been added yet or the existing one fails the
            // age check.
            if (index < 0)
            {
                newIndex = true;
            }
            else if (!particle.CheckAge(index))
            {
                newIndex = true;
            }
            else
            {
                particle.UpdateAge(index);
            }

            if (newIndex)
            {
                if (particle.ParticleType == AnchoredBillboardParticle)
                {
                    // With the default length of 8, the anchors span 16 units vertically, centred
                    // on the position.
                    anchors[1] = position + Vector3.Down * length;
                    anchors[0] = position + Vector3.Up * length;

                    index = ((AnchoredBillboardParticleSystem)particle).AddParticle(anchors, Vector3.Up, Vector3.Zero, Vector3.Zero);
                }
                else if (particle.ParticleType == BillboardParticle)
                {
                    index = particle.AddParticle(position, Vector3.Zero, Vector3.Zero);
                }
                elapsed = delay;
            }
        }
    }

    /// <summary>
    /// Utility class: List of spawnpoints that share the same target name (head).
    /// </summary>
    class SpawnPointGroup : List<SpawnEntity>
    {
        /// <summary>
        /// Squad tied to this group of spawn points.
        /// </summary>
        public EnemySquad squad;
    }
}
