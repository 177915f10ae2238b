/*
 * Loads and draws one enemy kind's skinned model. LoadContent reads the main model, optional LOD
 * models and a shadow model. It picks bones and animation clips by name from the SkinningData tag
 * and wraps each effect in an EffectParameterSettings keyed by the EffectNames slots. LoadSounds
 * registers per-type sound ids with SoundManager. Draw and DrawShadow then push per-frame values
 * into those settings and draw the meshes. The order is constructor, LoadContent, then drawing:
 * GetBoneIndex, Draw and DrawShadow all read state that LoadContent fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using SkinnedModel;

namespace Abducted
{
    /// <summary>
    /// Holds the assets shared by every enemy of one type; per-enemy state such as position and
    /// bone transforms arrives as Draw and DrawShadow arguments.
    /// </summary>
    class ZombieModel
    {
        /// <summary>
        /// Sound handles returned by SoundManager.AddSound; -1 means no sound was registered for
        /// this enemy type, and PlayDieSound checks for a negative id before playing.
        /// </summary>
        public int dieSoundId = -1;
        public int arcSoundId = -1;
        public int swordHitId = -1;
        public int swordSwingId = -1;
        public int fireSoundId = -1;
        public int copterSoundId = -1;
        public int buzzSoundId = -1;
        public int stepSoundId = -1;
        public int roarSoundId = -1;
        public int metalHitSoundId = -1;

        GraphicsDevice graphics;
        /// <summary>
        /// Clips looked up by name from the model's SkinningData; several fall back to other clips
        /// or stay null when the model lacks them, so callers must null-check the optional ones.
        /// </summary>
        public AnimationClip spawn_clip;
        public AnimationClip idle_clip;
        public AnimationClip attack_clip;
        public AnimationClip run_clip;
        public AnimationClip climb_clip;
        public AnimationClip jump_clip;
        public AnimationClip land_clip;
        public AnimationClip duck_clip;
        public AnimationClip rise_clip;
        public AnimationClip fall_clip;
        public AnimationClip dodge_clip;
        public AnimationClip dodge_right_clip;
        public AnimationClip dodge_left_clip;
        public AnimationClip firedie_clip;
        public AnimationClip die_clip;
        public AnimationClip die2_clip;
        public AnimationClip dead_clip;
        public AnimationClip challenge_clip;
        public AnimationClip crouchhit_clip;
        /// <summary>
        /// Two slots, but LoadContent fills only slot 0 (from the "aim" clip, if present).
        /// </summary>
        public AnimationClip[] aim_clip = new AnimationClip[2];

        /// <summary>
        /// Bone indices into the skeleton. Those read with TryGetValue become 0 when the bone name
        /// is missing, because an out int defaults to 0. Smoke and Eye are set to -1 instead when
        /// missing.
        /// </summary>
        public int gunBone;
        public int shieldBone;
        public int smokeBone;
        public int smokeBone2;
        public int lightBone;
        public int eyeBone;
        public int neckBone;
        public int chestBone;
        public int gunBone1;
        public int gunBone2;
        public int gunBone3;
        /// <summary>
        /// Set to 20 for HELI and 40 otherwise in LoadContent; LoadSounds can set it to 20 again
        /// for HELI and BUZZ.
        /// </summary>
        public float GunOffset;

        /// <summary>
        /// Pose wrappers around single clips. Most get Min 0 and Max 1, while aimPose and
        /// shieldPose get -1 to 1. Any whose source clip is absent stays null.
        /// </summary>
        public PoseClip attackPose0;
        public PoseClip attackPose1;
        public PoseClip attackPose2;
        public PoseClip hitPose;
        public PoseClip headHitPose;
        public PoseClip walkPose;
        public PoseClip walkfPose;
        public PoseClip walkbPose;
        public PoseClip walkrPose;
        public PoseClip walklPose;
        public PoseClip idlePose;
        public PoseClip runfPose;
        public PoseClip runbPose;
        public PoseClip runrPose;
        public PoseClip runlPose;
        public PoseClip shieldPose;
        public PoseClip aimPose;
        public PoseClip gunPose;
        public PoseClip pistolPose;
        public PoseClip noWeaponPose;
        public PoseClip[] poseClip = new PoseClip[2];

        /// <summary>
        /// model is the full-detail mesh; lod1_model and lod2_model are loaded only when the lods
        /// argument asks for them and are otherwise null, which Draw uses to skip that level.
        /// </summary>
        public Model model;
        public Model shadowModel;
        public Model lod1_model;
        public Model lod2_model;

        /// <summary>
        /// One entry per effect of each matching model, added in mesh-then-effect order by
        /// LoadContent; Draw walks the list that belongs to whichever model it picked.
        /// </summary>
        List<EffectParameterSettings> effectParameterSettings = new List<EffectParameterSettings>();
        List<EffectParameterSettings> lod1EffectParameterSettings = new List<EffectParameterSettings>();
        List<EffectParameterSettings> lod2EffectParameterSettings = new List<EffectParameterSettings>();
        List<EffectParameterSettings> shadowEffectParameterSettings = new List<EffectParameterSettings>();
        public SkinningData shadowSkinningData = null;
        public SkinningData skinningData = null;
        public float collisionScale = 1.0f;

        /// <summary>
        /// Built from the skinning data's box with X and Z forced to -20..20; only the Y extent
        /// comes from the model.
        /// </summary>
        public BoundingBox ModelBoundingBox;
        public BoundingBox ModelBoundingBox2;

        /// <summary>
        /// Stored so Draw can treat BOSS_KING's shield mesh specially.
        /// </summary>
        int enemyType;

        /// <summary>
        /// Scrolling offset sent to the shader's MaskOffset slot; Draw advances it on every call.
        /// </summary>
        private Vector2 MaskOffset = new Vector2();
        /// <summary>
        /// Slot numbers for EffectParameterSettings. LoadContent maps shader parameter names to
        /// these slots, and Draw and DrawShadow set values by slot. MaxEffectNames is the slot
        /// count, so a new slot must be added below it and the count raised.
        /// </summary>
        public static class EffectNames
        {
            public const int Bones = 0;
            public const int View = 1;
            public const int Projection = 2;
            public const int Alpha = 3;
            public const int EnvmapTexture = 4;
            public const int CameraPosition = 5;
            public const int ShadowBounds = 6;
            public const int MaskOffset = 7;
            public const int MaxEffectNames = 8;
        }

        /// <summary>
        /// Only stores references. Nothing is loaded until LoadContent runs.
        /// </summary>
        public ZombieModel(GameMgr gameMgr, GraphicsDevice graphics)
        {
            this.graphics = graphics;
            this.gameMgr = gameMgr;
        }

        /// <summary>
        /// Returns the skeleton index for a bone name, or -1 if the name is absent. It reads
        /// skinningData, so calling it before LoadContent throws a NullReferenceException.
        /// </summary>
        public int GetBoneIndex(String name)
        {
            int bone1;
            if (this.skinningData.BoneNames.TryGetValue(name, out bone1))
            {
                return bone1;
            }
            return -1;
        }

        /// <summary>
        /// Loads everything one enemy type needs. A model without a required clip ("idle", "walk",
        /// "die", "firedie", "dead") makes the dictionary indexer throw KeyNotFoundException. A
        /// shadow model with no SkinningData tag throws InvalidOperationException.
        /// </summary>
        public void LoadContent(ContentManager content, int modelType, String modelName, String shadowName, int lods)
        {
            this.enemyType = modelType;
            // HELI gets the shorter gun offset; every other type starts at 40.
            if (modelType == (int)ABEnemy.EnemyType.HELI)
                GunOffset = 20;
            else
                GunOffset = 40;


            // Mechanical types register an explosion as their death sound; all others use the
            // generic kill sound.
            switch (modelType)
            {
                case (int)ABEnemy.EnemyType.HELI:
                case (int)ABEnemy.EnemyType.ROBOT:
                case (int)ABEnemy.EnemyType.COPTER:
                    dieSoundId = SoundManager.AddSound(content, "Sounds/explosion");
                    break;
                default:
                    dieSoundId = SoundManager.AddSound(content, "Sounds/enemyKilled");
                    break;
            }

            model = content.Load<Model>(modelName);

            // lods above 1 loads both "_lod1" and "_lod2"; exactly 1 loads only "_lod2"; 0 or less
            // loads neither.
            if (lods > 1)
            {
                lod1_model = content.Load<Model>(modelName + "_lod1");
                lod2_model = content.Load<Model>(modelName + "_lod2");
            }
            else if (lods > 0)
            {
                lod2_model = content.Load<Model>(modelName + "_lod2");
            }

            shadowModel = content.Load<Model>(shadowName);
            shadowSkinningData = shadowModel.Tag as SkinningData;
            if (shadowSkinningData == null)
                throw new InvalidOperationException("This model does not contain a SkinningData tag.");


            // Look up our custom skinning information.
            skinningData = model.Tag as SkinningData;
            // The box is copied out of skinningData before the main tag is checked, so a model
            // without SkinningData fails here with a NullReferenceException.
            BoundingBox box = skinningData.BoundingBox;
            box.Min.X = box.Min.Z = -20;
            box.Max.X = box.Max.Z = 20;
            this.ModelBoundingBox = box;

            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            // Gun bones missing from the skeleton are left at index 0, the same value a real root
            // bone would have.
            skinningData.BoneNames.TryGetValue("Gun", out gunBone);
            skinningData.BoneNames.TryGetValue("Gun1", out gunBone1);
            skinningData.BoneNames.TryGetValue("Gun2", out gunBone2);
            skinningData.BoneNames.TryGetValue("Gun3", out gunBone3);

            if (skinningData.BoneNames.Keys.Contains("Smoke"))
                smokeBone = skinningData.BoneNames["Smoke"];
            else
                smokeBone = -1;
            skinningData.BoneNames.TryGetValue("Smoke2", out smokeBone2);
            skinningData.BoneNames.TryGetValue("Light", out lightBone);
            // Prefers a dedicated "Eye" bone, then falls back to the head bone of the ValveBiped
            // skeleton, then -1.
            if (skinningData.BoneNames.ContainsKey("Eye"))
                eyeBone = skinningData.BoneNames["Eye"];
            else if (skinningData.BoneNames.ContainsKey("ValveBiped_Bip01_Head1"))
                eyeBone = skinningData.BoneNames["ValveBiped_Bip01_Head1"];
            else
                eyeBone = -1;
            // chestBone, shieldBone and neckBone are looked up only for the listed types; for
            // every other type they keep their default of 0.
            if (modelType == (int)ABEnemy.EnemyType.SKELETON)
                skinningData.BoneNames.TryGetValue("ValveBiped_Bip01_Spine2", out chestBone);
            if (modelType == (int)ABEnemy.EnemyType.CYCLOPS)
                skinningData.BoneNames.TryGetValue("Bone03", out chestBone);
            if (modelType == (int)ABEnemy.EnemyType.BOSS_KING)
            {
                skinningData.BoneNames.TryGetValue("ValveBiped_Bip01_R_Hand", out shieldBone);
                skinningData.BoneNames.TryGetValue("ValveBiped_Bip01_Spine4", out neckBone);
            }
            if (modelType == (int)ABEnemy.EnemyType.JACK)
                skinningData.BoneNames.TryGetValue("Bone27", out shieldBone);

            // climb_clip reuses the idle clip, so the SetDuration call below acts on that same
            // shared clip object.
            idle_clip = skinningData.AnimationClips["idle"];
            climb_clip = skinningData.AnimationClips["idle"];
            run_clip = skinningData.AnimationClips["walk"];
            // walkPose wraps the "walk" clip, the same clip object that run_clip holds.
            walkPose = new PoseClip(run_clip, false);
            walkPose.Min = 0;
            walkPose.Max = 1;
            // TryGetValue writes into slot 0 of aim_clip, and aimPose is built only when the clip
            // exists.
            if (skinningData.AnimationClips.TryGetValue("aim", out aim_clip[0]))
            {
                aimPose = new PoseClip(aim_clip[0], false);
                aimPose.Min = -1;
                aimPose.Max = 1;
            }
            if (skinningData.AnimationClips.ContainsKey("gunPose"))
            {
                gunPose = new PoseClip(skinningData.AnimationClips["gunPose"], false);
                gunPose.Min = 0;
                gunPose.Max = 1;
            }
            // jump falls back to idle, fall falls back to whatever jump resolved to, and land
            // falls back to idle, so each of these three ends up non-null.
            if (skinningData.AnimationClips.ContainsKey("jump"))
                jump_clip = skinningData.AnimationClips["jump"];
            else
                jump_clip = skinningData.AnimationClips["idle"];
            if (skinningData.AnimationClips.ContainsKey("fall"))
                fall_clip = skinningData.AnimationClips["fall"];
            else
                fall_clip = jump_clip;
            if (skinningData.AnimationClips.ContainsKey("land"))
                land_clip = skinningData.AnimationClips["land"];
            else
                land_clip = skinningData.AnimationClips["idle"];
            if (skinningData.AnimationClips.ContainsKey("pistolPose"))
            {
                pistolPose = new PoseClip(skinningData.AnimationClips["pistolPose"], false);
                pistolPose.Min = 0;
                pistolPose.Max = 1;
            }
            if (skinningData.AnimationClips.ContainsKey("noWeaponPose"))
            {
                noWeaponPose = new PoseClip(skinningData.AnimationClips["noWeaponPose"], false);
                noWeaponPose.Min = 0;
                noWeaponPose.Max = 1;
            }
            // Each clip found below is assigned as it is found; die2_clip and the dodge clips stay
            // null when their names are absent from the model.
            die_clip = skinningData.AnimationClips["die"];
            if (skinningData.AnimationClips.ContainsKey("die2"))
                die2_clip = skinningData.AnimationClips["die2"];
            if (skinningData.AnimationClips.ContainsKey("dodgeleft"))
                this.dodge_clip = skinningData.AnimationClips["dodgeleft"];
            else
                die2_clip = skinningData.AnimationClips["die"];

            if (skinningData.AnimationClips.ContainsKey("run_left"))
                this.dodge_left_clip = skinningData.AnimationClips["run_left"];
            if (skinningData.AnimationClips.ContainsKey("run_right"))
                this.dodge_right_clip = skinningData.AnimationClips["run_right"];
            if (skinningData.AnimationClips.ContainsKey("duckhit"))
                this.crouchhit_clip = skinningData.AnimationClips["duckhit"];

            die_clip = skinningData.AnimationClips["die"];
            firedie_clip = skinningData.AnimationClips["firedie"];
            dead_clip = skinningData.AnimationClips["dead"];
            // Optional clips read with TryGetValue become null when absent; the duration pass
            // below null-checks them for that reason.
            skinningData.AnimationClips.TryGetValue("challenge", out challenge_clip);
            skinningData.AnimationClips.TryGetValue("rise", out rise_clip);
            skinningData.AnimationClips.TryGetValue("duck", out duck_clip);
            // attack_clip is reused as a scratch variable for the three attack poses and finally
            // holds the "Melee" clip (or null) after the TryGetValue below.
            if (skinningData.AnimationClips.TryGetValue("attack1", out attack_clip))
            {
                attackPose0 = new PoseClip(attack_clip, false);
                attackPose0.Min = 0;
                attackPose0.Max = 1;
            }
            if (skinningData.AnimationClips.TryGetValue("attack2", out attack_clip))
            {
                attackPose1 = new PoseClip(attack_clip, false);
                attackPose1.Min = 0;
                attackPose1.Max = 1;
            }
            if (skinningData.AnimationClips.TryGetValue("attack3", out attack_clip))
            {
                attackPose2 = new PoseClip(attack_clip, false);
                attackPose2.Min = 0;
                attackPose2.Max = 1;
            }
            if (skinningData.AnimationClips.ContainsKey("hit"))
            {
                hitPose = new PoseClip(skinningData.AnimationClips["hit"], false);
                hitPose.Min = 0;
                hitPose.Max = 1;
            }
            if (skinningData.AnimationClips.ContainsKey("headshot"))
            {
                headHitPose = new PoseClip(skinningData.AnimationClips["headshot"], false);
                headHitPose.Min = 0;
                headHitPose.Max = 1;
            }
            // The shield pose spans -1 to 1, like aimPose, rather than 0 to 1.
            AnimationClip s1;
            skinningData.AnimationClips.TryGetValue("shield", out s1);
            if (s1 != null)
            {
                shieldPose = new PoseClip(s1, false);
                shieldPose.Min = -1;
                shieldPose.Max = 1;
            }
            skinningData.AnimationClips.TryGetValue("Melee", out attack_clip);
            // For each clip, when the last keyframe's time is positive, that time is passed to
            // SetDuration; clips whose last keyframe is at zero are left unchanged. Last() throws
            // on a clip with no keyframes.
            if (climb_clip.Keyframes.Last().Time > TimeSpan.Zero)
                climb_clip.SetDuration(climb_clip.Keyframes.Last().Time);
            if (run_clip.Keyframes.Last().Time > TimeSpan.Zero)
                run_clip.SetDuration(run_clip.Keyframes.Last().Time);
            if (jump_clip.Keyframes.Last().Time > TimeSpan.Zero)
                jump_clip.SetDuration(jump_clip.Keyframes.Last().Time);
            if (fall_clip.Keyframes.Last().Time > TimeSpan.Zero)
                fall_clip.SetDuration(fall_clip.Keyframes.Last().Time);
            if (firedie_clip.Keyframes.Last().Time > TimeSpan.Zero)
                firedie_clip.SetDuration(firedie_clip.Keyframes.Last().Time);
            if (spawn_clip != null && spawn_clip.Keyframes.Last().Time > TimeSpan.Zero)
                spawn_clip.SetDuration(spawn_clip.Keyframes.Last().Time);
            if (dodge_clip != null && dodge_clip.Keyframes.Last().Time > TimeSpan.Zero)
                dodge_clip.SetDuration(dodge_clip.Keyframes.Last().Time);
            if (duck_clip != null && duck_clip.Keyframes.Last().Time > TimeSpan.Zero)
                duck_clip.SetDuration(duck_clip.Keyframes.Last().Time);
            if (rise_clip != null && rise_clip.Keyframes.Last().Time > TimeSpan.Zero)
                rise_clip.SetDuration(rise_clip.Keyframes.Last().Time);
            if ((challenge_clip != null) && challenge_clip.Keyframes.Last().Time > TimeSpan.Zero)
                challenge_clip.SetDuration(challenge_clip.Keyframes.Last().Time);
            if ((attack_clip != null) && attack_clip.Keyframes.Last().Time > TimeSpan.Zero)
                attack_clip.SetDuration(attack_clip.Keyframes.Last().Time);

            // Only the "walkF" and "runF" names are checked. If one of them exists, its B, R and L
            // siblings must exist too, or the indexer throws.
            if (skinningData.AnimationClips.ContainsKey("walkF"))
            {
                walkfPose = new PoseClip(skinningData.AnimationClips["walkF"], false);
                walkfPose.Min = 0;
                walkfPose.Max = 1;

                walkbPose = new PoseClip(skinningData.AnimationClips["walkB"], false);
                walkbPose.Min = 0;
                walkbPose.Max = 1;

                walkrPose = new PoseClip(skinningData.AnimationClips["walkR"], false);
                walkrPose.Min = 0;
                walkrPose.Max = 1;

                walklPose = new PoseClip(skinningData.AnimationClips["walkL"], false);
                walklPose.Min = 0;
                walklPose.Max = 1;
            }
            if (skinningData.AnimationClips.ContainsKey("runF"))
            {
                runfPose = new PoseClip(skinningData.AnimationClips["runF"], false);
                runfPose.Min = 0;
                runfPose.Max = 1;

                runbPose = new PoseClip(skinningData.AnimationClips["runB"], false);
                runbPose.Min = 0;
                runbPose.Max = 1;

                runrPose = new PoseClip(skinningData.AnimationClips["runR"], false);
                runrPose.Min = 0;
                runrPose.Max = 1;

                runlPose = new PoseClip(skinningData.AnimationClips["runL"], false);
                runlPose.Min = 0;
                runlPose.Max = 1;
            }

            if (skinningData.AnimationClips.ContainsKey("idlePose"))
            {
                idlePose = new PoseClip(skinningData.AnimationClips["idlePose"], false);
                idlePose.Min = 0;
                idlePose.Max = 1;
            }

            // Maps shader parameter names to EffectNames slots. The same table is handed to every
            // effect of every model, so each effect is set up against all eight names.
            Dictionary<string, int> parameterSettings = new Dictionary<string, int>();
            parameterSettings.Add("Alpha", (int)EffectNames.Alpha);
            parameterSettings.Add("Bones", (int)EffectNames.Bones);
            parameterSettings.Add("View" , (int)EffectNames.View);
            parameterSettings.Add("Projection" , (int)EffectNames.Projection);
            parameterSettings.Add("EnvmapTexture", (int)EffectNames.EnvmapTexture);
            parameterSettings.Add("CameraPosition", (int)EffectNames.CameraPosition);
            parameterSettings.Add("ShadowBounds" , (int)EffectNames.ShadowBounds);
            parameterSettings.Add("MaskOffset" , (int)EffectNames.MaskOffset);

            // Each effect gets its own settings object, which is added to the list matching its
            // model; Draw later iterates these lists, not the effects themselves.
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    EffectParameterSettings eps = new EffectParameterSettings(effect, (int)EffectNames.MaxEffectNames);
                    eps.SetEffectParameters(parameterSettings);
                    eps.UpdateParameters();
                    effectParameterSettings.Add(eps);
                }
            }
            if (lod1_model != null)
            {
                foreach (ModelMesh mesh in lod1_model.Meshes)
                {
                    foreach (Effect effect in mesh.Effects)
                    {
                        EffectParameterSettings eps = new EffectParameterSettings(effect, (int)EffectNames.MaxEffectNames);
                        eps.SetEffectParameters(parameterSettings);
                        eps.UpdateParameters();
                        lod1EffectParameterSettings.Add(eps);
                    }
                }
            }
            if (lod2_model != null)
            {
                foreach (ModelMesh mesh in lod2_model.Meshes)
                {
                    foreach (Effect effect in mesh.Effects)
                    {
                        EffectParameterSettings eps = new EffectParameterSettings(effect, (int)EffectNames.MaxEffectNames);
                        eps.SetEffectParameters(parameterSettings);
                        eps.UpdateParameters();
                        lod2EffectParameterSettings.Add(eps);
                    }
                }
            }
            foreach (ModelMesh mesh in shadowModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    EffectParameterSettings eps = new EffectParameterSettings(effect, (int)EffectNames.MaxEffectNames);
                    eps.SetEffectParameters(parameterSettings);
                    eps.UpdateParameters();
                    shadowEffectParameterSettings.Add(eps);
                }
            }
            // Both pose clips wrap whatever is in aim_clip; slot 1 is not filled anywhere in
            // LoadContent.
            poseClip[0] = new PoseClip(aim_clip[0], false);
            poseClip[1] = new PoseClip(aim_clip[1], false);
            // Sized from the main model's bind pose. DrawShadow fills it every call without
            // allocating, and needs at least this many skin transforms from the animation player.
            shadowBones = new Matrix[this.skinningData.BindPose.Count];
        }

        /// <summary>
        /// Registers firing, movement and voice sounds by enemy type; ids for sounds a type does
        /// not use remain -1.
        /// </summary>
        public void LoadSounds(int type, ContentManager content)
        {
            // Mechanical types fire plasma; among the rest only CYCLOPS gets a fire sound, and it
            // is the explosion.
            switch (type)
            {
                case (int)ABEnemy.EnemyType.HELI:
                case (int)ABEnemy.EnemyType.ROBOT:
                case (int)ABEnemy.EnemyType.COPTER:
                    fireSoundId = SoundManager.AddSound(content, "Sounds/plasma_fire");
                    break;
                default:
                    if (type == (int)ABEnemy.EnemyType.CYCLOPS)
                        fireSoundId = SoundManager.AddSound(content, "Sounds/explosion");
                    break;
            }
            switch (type)
            {
                case (int)ABEnemy.EnemyType.HELI:
                    // The copter and buzz sounds are registered with two extra arguments (10 and
                    // true); the other sounds use the two-argument overload.
                    copterSoundId = SoundManager.AddSound(content, "Sounds/copter", 10, true);
                    GunOffset = 20;
                    break;
                case (int)ABEnemy.EnemyType.BUZZ:
                    buzzSoundId = SoundManager.AddSound(content, "Sounds/buzzloop", 10, true);
                    // BUZZ shares HELI's shorter gun offset, overriding the 40 LoadContent gave
                    // it.
                    GunOffset = 20;
                    break;
                case (int)ABEnemy.EnemyType.ROBOT:
                    stepSoundId = SoundManager.AddSound(content, "Sounds/botstep");
                    arcSoundId = SoundManager.AddSound(content, "Sounds/earcing");
                    break;
                case (int)ABEnemy.EnemyType.SKELETON:
                    roarSoundId = SoundManager.AddSound(content, "Sounds/growl");
                    stepSoundId = SoundManager.AddSound(content, "Sounds/skeletonstep");
                    swordHitId = SoundManager.AddSound(content, "Sounds/swordhit2");
                    swordSwingId = SoundManager.AddSound(content, "Sounds/swordswing2");
                    break;
                case (int)ABEnemy.EnemyType.BOSS_KING:
                    stepSoundId = SoundManager.AddSound(content, "Sounds/skeletonstep");
                    metalHitSoundId = SoundManager.AddSound(content, "Sounds/metalhit");
                    break;
                case (int)ABEnemy.EnemyType.JACK:
                    roarSoundId = SoundManager.AddSound(content, "Sounds/snarl 02");
                    stepSoundId = SoundManager.AddSound(content, "Sounds/jackstep");
                    break;
                case (int)ABEnemy.EnemyType.BOSS_CYCLOPS:
                    roarSoundId = SoundManager.AddSound(content, "Sounds/growl");
                    stepSoundId = SoundManager.AddSound(content, "Sounds/jackstep");
                    swordHitId = SoundManager.AddSound(content, "Sounds/swordhit2");
                    swordSwingId = SoundManager.AddSound(content, "Sounds/swordswing2");
                    break;
            }
        }

        /// <summary>
        /// Does nothing when no death sound was registered; otherwise it plays through SoundManager
        /// with the stored GameMgr.
        /// </summary>
        public void PlayDieSound()
        {
            if (dieSoundId < 0)
                return;
            SoundManager.Play(this.gameMgr, dieSoundId);
        }

        /// <summary>
        /// Scratch bone array reused by DrawShadow to avoid a per-frame allocation.
        /// </summary>
        Matrix[] shadowBones;
        GameMgr gameMgr;



        /// <summary>
        /// Draws the animated model.
        /// </summary> 
        public void Draw(GameTime gameTime, Camera camera, Vector3 position, Matrix[] bones, float alpha, int health, int shieldHealth, bool drawGlow, TextureCube cubemap)
        {
            // With no bone transforms there is nothing to skin, so the call draws nothing and
            // MaskOffset does not advance.
            if (bones == null)
                return;
            // MaskOffset advances by elapsed seconds times 0.11 in X and 0.13 in Y; after 10 s of
            // calls it has moved by (1.1, 1.3). Because it lives on the shared model, every Draw
            // call in a frame moves it again.
            MaskOffset.X += (float)gameTime.ElapsedGameTime.TotalSeconds * 0.11f;
            MaskOffset.Y += (float)gameTime.ElapsedGameTime.TotalSeconds * 0.13f;
            Model m;
            List<EffectParameterSettings> eps;
            // LOD is picked by squared distance to avoid a square root. Beyond 600 units (360000)
            // lod2 is used, beyond 300 units (90000) lod1, otherwise the full model. For example,
            // at 400 units the distance squared is 160000, which picks lod1 if loaded and falls
            // back to the full model if not.
            if (lod2_model != null && Vector3.DistanceSquared(camera.CameraPosition, position) > 600 * 600)
            {
                m = this.lod2_model;
                eps = lod2EffectParameterSettings;
            }
            else if (lod1_model != null && Vector3.DistanceSquared(camera.CameraPosition, position) > 300 * 300)
            {
                m = this.lod1_model;
                eps = lod1EffectParameterSettings;
            }
            else
            {
                m = this.model;
                eps = effectParameterSettings;
            }
            // All settings for the chosen model get the same per-frame values. The cubemap is set
            // only when one is given, so a null cubemap leaves the previous texture in place.
            for (int i = 0; i < eps.Count; i++)
            {
                EffectParameterSettings effect = eps[i];
                if (cubemap != null)
                    effect.SetValue((int)EffectNames.EnvmapTexture, cubemap);
                effect.SetValue((int)EffectNames.Bones, bones);
                effect.SetValue((int)EffectNames.View, camera.View);
                effect.SetValue((int)EffectNames.Projection, camera.Projection);
                effect.SetValue((int)EffectNames.Alpha, alpha);
                effect.SetValue((int)EffectNames.MaskOffset, MaskOffset);
                // The camera position is sent with its Z replaced by 512, whatever the real camera
                // height.
                Vector3 pos = camera.CameraPosition;
                pos.Z = 512;
                effect.SetValue((int)EffectNames.CameraPosition, pos);
            }
            // Each mesh effect is switched to the "DefaultTechnique" technique before drawing.
            for (int meshIndex = 0; meshIndex < m.Meshes.Count; meshIndex++)
            {
                for (int effectIndex = 0; effectIndex < m.Meshes[meshIndex].Effects.Count; effectIndex++)
                {
                    m.Meshes[meshIndex].Effects[effectIndex].CurrentTechnique = m.Meshes[meshIndex].Effects[effectIndex].Techniques["DefaultTechnique"];
                }
                // For BOSS_KING with its shield gone (shieldHealth at or below zero), the mesh
                // named "mesh_shield" is skipped and all other meshes are still drawn.
                if (this.enemyType == (int)ABEnemy.EnemyType.BOSS_KING && shieldHealth <= 0)
                {
                    if (m.Meshes[meshIndex].Name != "mesh_shield")
                        m.Meshes[meshIndex].Draw();
                }
                else
                    m.Meshes[meshIndex].Draw();
            }
        }

        /// <summary>
        /// Draws the animated model.
        /// </summary> 
        public void DrawShadow(Matrix shadow, Camera camera, AnimatedCharacter animationPlayer, Vector4 shadowBounds, float intersect, float alpha)
        {
            // Render the skinned mesh.
            Matrix[] bones = animationPlayer.GetSkinTransforms();
            // Every skin transform is multiplied by the shadow matrix, so the shadow pose follows
            // the live animation.
            for (int i = 0; i < shadowBones.Length; i++)
            {
                shadowBones[i] = bones[i] * shadow;
            }
            // Settings are read by mesh index, although LoadContent added one entry per effect;
            // the two line up only while each shadow mesh has a single effect.
            for (int meshIndex = 0; meshIndex < shadowModel.Meshes.Count; meshIndex++)
            {
                EffectParameterSettings effect = shadowEffectParameterSettings[meshIndex];
                effect.SetValue((int)EffectNames.ShadowBounds, shadowBounds);
                effect.SetValue((int)EffectNames.Bones, shadowBones);
                effect.SetValue((int)EffectNames.View, camera.View);
                effect.SetValue((int)EffectNames.Projection, camera.Projection);
                // Shadow alpha fades linearly with intersect over 512 units, is capped by the 0.9
                // factor and is scaled by alpha. For example, intersect 256 with alpha 1 gives
                // (256/512)*0.9 = 0.45, and intersect at or above 512 gives 0.
                effect.SetValue((int)EffectNames.Alpha, Math.Max(0, (512f - (float)intersect) / 512f) * 0.9f * alpha);

                for (int effectIndex = 0; effectIndex < shadowModel.Meshes[meshIndex].Effects.Count; effectIndex++)
                {
                    // Shadow meshes draw with the "ShadowTechnique" technique, selected again on
                    // each call.
                    shadowModel.Meshes[meshIndex].Effects[effectIndex].CurrentTechnique =
                        shadowModel.Meshes[meshIndex].Effects[effectIndex].Techniques["ShadowTechnique"];
                }
                shadowModel.Meshes[meshIndex].Draw();
            }
        }
    }
}
