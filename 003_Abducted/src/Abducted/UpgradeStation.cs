/*
 * Places an animated, skinned upgrade station in the level from a map entity, and keeps its gears
 * turning and its two lights placed every frame. LoadContent reads the entity's model path,
 * angles, origin and name, caches bone indices, and builds effect settings and per-mesh light
 * data. It then registers the prop for collision. Update plays the idle clip, spins the gear
 * bones, rebuilds world and skin transforms and moves the lights onto their bones. Draw,
 * DrawTransparent and DrawShadow then feed skinTransforms, or flattened copies of them, to the
 * shaders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BSPLoader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{

	class UpgradeStation : BaseProp
	{
		private GameMgr.LightEntity[] lights = new GameMgr.LightEntity[2];
		private int[] lightIndices = new int[2];
		/// <summary>
		/// Parallel to boneDir: each entry is a gear bone that UpdateAnimatedModel spins.
		/// </summary>
		private int[] boneIndices = new int[5];
		/// <summary>
		/// Spin codes: 0, 1 and 2 turn positively about Up, Right and Backward; 3, 4 and 5 turn
		/// negatively about the same axes; any other value leaves the bone alone.
		/// </summary>
		private int[] boneDir = new int[5];
		/// <summary>
		/// Indexed by bone, one slot per bind-pose bone: absolute bone matrices, which also give
		/// the light positions.
		/// </summary>
		private Matrix[] worldTransforms;
		/// <summary>
		/// Skinning matrices sent to the shader as Bones.
		/// </summary>
		private Matrix[] skinTransforms;
		/// <summary>
		/// Skin matrices flattened onto the ground plane for DrawShadow.
		/// </summary>
		private Matrix[] shadowTransforms;
		protected AnimatedModel animatedModel;
		protected SkinnedModel.AnimationClip idle_clip;
		private float gearRotation = 0;
		private LightMesh[] lightMesh;
		private BSPLoader.Level.CollisionModel collisionModel;
		private TextureCube cubeMap;
		/// <summary>
		/// Reused two-stream binding array: model geometry plus per-vertex light data.
		/// </summary>
		private VertexBufferBinding[] VertexBuffers = new VertexBufferBinding[2];

		public UpgradeStation(GameMgr gameMgr)
			: base(gameMgr)
		{
			this.gameMgr = gameMgr;
		}

		public override BaseModel.ModelType GetModelType()
		{
			return BaseModel.ModelType.UpgradeStation;
		}

		public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameLevel level, BSPLoader.Level.Entity entity)
		{
			transparent = false;

			List<string> keyValues;

			entity.keyvalues.TryGetValue("model", out keyValues);

			// Drops the extension so the content manager gets an asset name, e.g.
			// models/station.mdl becomes models/station.
			string directory = Path.GetDirectoryName(keyValues[0]);
			string file = Path.GetFileNameWithoutExtension(keyValues[0]);
			string path = Path.Combine(directory, file);

			model = content.Load<Model>(path);
			entityType = 14;

			SkinnedModel.SkinningData skinningData = model.Tag as SkinnedModel.SkinningData;

			if (skinningData == null)
				throw new InvalidOperationException
					("This model does not contain a SkinningData tag.");

			model_bbox = skinningData.BoundingBox;
			// The model must contain bones Gear1 to Gear5 and Light0 and Light1; their indices are
			// cached for per-frame lookup.
			boneIndices[0] = skinningData.BoneNames["Gear1"];
			boneDir[0] = 1;
			boneIndices[1] = skinningData.BoneNames["Gear2"];
			boneDir[1] = 4;
			boneIndices[2] = skinningData.BoneNames["Gear3"];
			boneDir[2] = 1;
			boneIndices[3] = skinningData.BoneNames["Gear4"];
			boneDir[3] = 4;
			boneIndices[4] = skinningData.BoneNames["Gear5"];
			boneDir[4] = 4;
			lightIndices[0] = skinningData.BoneNames["Light0"];
			lightIndices[1] = skinningData.BoneNames["Light1"];
			lights[0] = new GameMgr.LightEntity();
			lights[1] = new GameMgr.LightEntity();

            animatedModel = new AnimatedModel(skinningData);

			idle_clip = skinningData.AnimationClips["idle"];

			animatedModel.StartClip(idle_clip);
			animatedModel.loopAnimation = false;

			// Create an array of transforms that will be used to hold the 
			// absolute transform of every bone in the model.
			worldTransforms = new Matrix[skinningData.BindPose.Count];
			skinTransforms = new Matrix[skinningData.BindPose.Count];
			shadowTransforms = new Matrix[skinningData.BindPose.Count];

			// Maps shader parameter names to integer slots, so later SetValue calls address
			// parameters by slot.
			Dictionary<string, int> EffectParameterMap = new Dictionary<string, int>();

			EffectParameterMap.Add("Bones", (int)EffectSettings.EffectNames.Bones);
			EffectParameterMap.Add("View", (int)EffectSettings.EffectNames.View);
			EffectParameterMap.Add("Projection", (int)EffectSettings.EffectNames.Projection);
			EffectParameterMap.Add("Alpha", (int)EffectSettings.EffectNames.Alpha);
			EffectParameterMap.Add("EyePosition", (int)EffectSettings.EffectNames.EyePosition);
			EffectParameterMap.Add("EnvmapTexture", (int)EffectSettings.EffectNames.EnvMapTexture);
			EffectParameterMap.Add("ShadowBounds", (int)EffectSettings.EffectNames.ShadowBounds);

			List<EffectParameterSettings> effectList = new List<EffectParameterSettings>();
			EffectParameterSettings effectSettings;

			foreach (ModelMesh mesh in model.Meshes)
			{
				foreach (Effect _effect in mesh.Effects)
				{
					// One settings entry per effect, in mesh order then effect order.
					effectSettings = new EffectParameterSettings(_effect, (int)EffectSettings.EffectNames.MaxEffectParameters);
					effectSettings.SetEffectParameters(EffectParameterMap);
					effectSettings.UpdateParameters();
					effectList.Add(effectSettings);
				}
			}

			effectParameterSettings = effectList.ToArray();

			if (entity.keyvalues.TryGetValue("angles", out keyValues))
			{
				rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(keyValues[0]));
				// Degrees to radians, e.g. 90 becomes π/2.
				rotation *= MathHelper.Pi / 180f;
			}

			if (entity.keyvalues.TryGetValue("origin", out keyValues))
			{
				position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(keyValues[0]));
			}

			// The cube map is picked by position, so the origin must be read first.
			cubeMap = level.GetCubeMap(position);

			if (entity.keyvalues.TryGetValue("targetname", out keyValues))
			{
				name = keyValues[0];
			}

			// A zero-time update sets rotationMatrix and the bone transforms before the light
			// meshes below are parsed with that matrix.
			UpdateAnimatedModel(TimeSpan.Zero);

			for (int meshIndex = 0; meshIndex < model.Meshes.Count; meshIndex++)
			{
				if (lightMesh == null)
				{
					lightMesh = new LightMesh[model.Meshes.Count];
				}
				lightMesh[meshIndex] = LightMesh.ParseModel(graphics, rotationMatrix, model.Meshes[meshIndex], level, true);
			}

			// Yaw is offset by -π/2, so an angle Z of 90° gives yaw 0.
			rotationMatrix = Matrix.CreateFromYawPitchRoll(rotation.Z - MathHelper.PiOver2, rotation.X, rotation.Y);
			rotationMatrix.Translation = position;
			Vector3[] corners = model_bbox.GetCorners();
			// Corners are transformed in place and then enclosed, giving an axis-aligned world
			// box; it is larger than the model box when the prop is rotated.
			Vector3.Transform(corners, ref rotationMatrix, corners);
			bbox = BoundingBox.CreateFromPoints(corners);

			gameMgr.Props.Add(this);

			// The collision box and entity use that world box, so the prop has no finer collision
			// shape.
			collisionModel = CollisionRoutines.CreateCollisionModel(bbox);
			collisionModel.owner = this;
			CollisionRoutines.AddCollisionModel(level, collisionModel, bbox);
			CollisionRoutines.AddCollisionEntity(level, 0, bbox, this);

		}

		public void RunAction(PlayerModel player, int playerIndex)
		{
			gameMgr.SetUpgrade(playerIndex);
		}

		public void UpdateAnimatedModel(TimeSpan ElapsedGameTime)
		{

			float time = (float)ElapsedGameTime.TotalSeconds;

			gearRotation += time;

			rotationMatrix = Matrix.CreateFromYawPitchRoll(rotation.Z - MathHelper.PiOver2, rotation.X, rotation.Y);
			rotationMatrix.Translation = position;

			if (animatedModel != null)
			{

				animatedModel.Update(ElapsedGameTime, true);

				SkinnedModel.BoneInfo[] bones = animatedModel.GetBoneTransforms();

				// Each gear bone gets an extra rotation of time radians about its axis, i.e. one
				// radian per second of game time; a 16 ms frame adds about 0.016 rad.
				for (int i = 0; i < boneIndices.Length; i++)
				{
					switch (boneDir[i])
					{
						case 0:
							bones[boneIndices[i]].Rotation *= Quaternion.CreateFromAxisAngle(Vector3.Up, time);
							break;
						case 1:
							bones[boneIndices[i]].Rotation *= Quaternion.CreateFromAxisAngle(Vector3.Right, time);
							break;
						case 2:
							bones[boneIndices[i]].Rotation *= Quaternion.CreateFromAxisAngle(Vector3.Backward, time);
							break;
						case 3:
							bones[boneIndices[i]].Rotation *= Quaternion.CreateFromAxisAngle(Vector3.Up, -time);
							break;
						case 4:
							bones[boneIndices[i]].Rotation *= Quaternion.CreateFromAxisAngle(Vector3.Right, -time);
							break;
						case 5:
							bones[boneIndices[i]].Rotation *= Quaternion.CreateFromAxisAngle(Vector3.Backward, -time);
							break;
						default:
							break;
					}
				}

				// World transforms must be built before skin transforms, which are derived from
				// them.
				animatedModel.UpdateWorldTransforms(rotationMatrix, worldTransforms);
				animatedModel.UpdateSkinTransforms(worldTransforms, skinTransforms);

				// Both lights are repositioned to their bone translations and handed to the level
				// again on every update, with fixed grey colour, 0.3 intensity and falloff 30.
				lights[0].position = worldTransforms[lightIndices[0]].Translation;
				lights[0].falloff = 30;
				lights[0].color = new Color(128, 128, 128);
				lights[0].intensity = 0.3f;
				lights[0].type = LightType.Point;
				gameMgr.Level.AddLight(lights[0]);

				lights[1].position = worldTransforms[lightIndices[1]].Translation;
				lights[1].falloff = 30;
				lights[1].color = new Color(128, 128, 128);
				lights[1].intensity = 0.3f;
				lights[1].type = LightType.Point;
				gameMgr.Level.AddLight(lights[1]);

			}
		}

		public override void Update(TimeSpan ElapsedGameTime)
		{
			base.Update(ElapsedGameTime);
			UpdateAnimatedModel(ElapsedGameTime);
		}

		protected void UpdateAnimatedModelParameters(Camera camera)
		{
			// Advances by 0.001 × frameRate on every draw call that updates parameters.
			ambientOffset += 0.001f * frameRate;

			// Every effect gets the current camera, eye position, cube map and skin matrices
			// before drawing.
			for (int i = 0; i < effectParameterSettings.Length; i++)
			{

				EffectParameterSettings effectParameters = effectParameterSettings[i];

				effectParameters.SetValue((int)EffectSettings.EffectNames.View, camera.View);
				effectParameters.SetValue((int)EffectSettings.EffectNames.Projection, camera.Projection);
				Vector3 EyePosition = camera.CameraPosition;
				effectParameters.SetValue((int)EffectSettings.EffectNames.EyePosition, EyePosition);
				effectParameters.SetValue((int)EffectSettings.EffectNames.EnvMapTexture, cubeMap);
				effectParameters.SetValue((int)EffectSettings.EffectNames.Bones, skinTransforms);
			}

		}

		public override void Draw(GraphicsDevice graphics, Camera camera, GameTime gameTime)
		{
			// Only the opaque path draws while transparent is false.
			if (transparent)
				return;

			UpdateAnimatedModelParameters(camera);

			foreach (ModelMesh mesh in model.Meshes)
			{
				GameMgr.drawPrimitivesCount++;
				for (int x = 0; x < mesh.Effects.Count; x++)
				{
					// The technique is reset here because DrawShadow switches these effects to
					// ShadowTechnique.
					mesh.Effects[x].CurrentTechnique = mesh.Effects[x].Techniques["DefaultTechnique"];
				}
				mesh.Draw();
			}
		}

		public override void DrawTransparent(GraphicsDevice graphics, Camera camera)
		{

			if (!transparent)
				return;

			UpdateAnimatedModelParameters(camera);

			for (int meshIndex = 0; meshIndex < model.Meshes.Count; meshIndex++)
			{
				ModelMesh mesh = model.Meshes[meshIndex];
				if (lightMesh == null)
				{
					mesh.Draw();
				}
				else
				{
					// Clears the current binding before the two-stream set is bound.
					graphics.SetVertexBuffer(null);

					foreach (ModelMeshPart part in mesh.MeshParts)
					{
						Effect effect = part.Effect;

						for (int p = 0, l = effect.CurrentTechnique.Passes.Count; p < l; p++)
						{
							effect.CurrentTechnique.Passes[p].Apply();

							// Stream 0 is the part's geometry; stream 1 is the matching per-vertex
							// light data for this mesh.
							VertexBuffers[0] = new VertexBufferBinding(part.VertexBuffer);
							VertexBuffers[1] = new VertexBufferBinding(lightMesh[meshIndex].VertexBuffer);
							graphics.SetVertexBuffers(VertexBuffers);
							graphics.Indices = part.IndexBuffer;

							GameMgr.drawPrimitivesCount++;
							graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);

						}
					}
				}

			}
		}

		public void DrawShadow(GraphicsDevice graphics, Camera camera)
		{

			//Shadow region
			Vector4 ShadowBounds = new Vector4(-50 + position.X, -50 + position.Z, 50 + position.X, 50 + position.Z);

			//Shadow projection plane
			Plane plane = new Plane(Vector3.Up, -position.Y);

			//Shadow direction of travel
			Vector3 lightDir = new Vector3(-0.1f, 1, 0);
			// Normalizes to about (-0.0995, 0.995, 0), casting nearly straight down with a slight
			// slant along X.
			lightDir.Normalize();

			// Flattens geometry onto the plane along lightDir, then lifts it one unit along the
			// normal.
			Matrix shadowProj = Matrix.CreateShadow(lightDir, plane) * Matrix.CreateTranslation(plane.Normal);

			for (int i = 0; i < shadowTransforms.Length; i++)
			{
				// Skinning is applied first, then the projection, so the animated pose is what
				// gets flattened.
				shadowTransforms[i] = skinTransforms[i] * shadowProj;
			}

			for (int i = 0; i < model.Meshes.Count; i++)
			{
				// Settings are taken by mesh index here, unlike the per-effect loop used for
				// normal drawing.
				EffectParameterSettings effectParameters = effectParameterSettings[i];
				effectParameters.SetValue((int)EffectSettings.EffectNames.ShadowBounds, ShadowBounds);
				effectParameters.SetValue((int)EffectSettings.EffectNames.Bones, shadowTransforms);
				effectParameters.SetValue((int)EffectSettings.EffectNames.View, camera.View);
				effectParameters.SetValue((int)EffectSettings.EffectNames.Projection, camera.Projection);
				// Shadows are drawn at 0.8 alpha.
				effectParameters.SetValue((int)EffectSettings.EffectNames.Alpha, 0.8f);

				for (int e = 0; e < model.Meshes[i].Effects.Count; e++)
				{
					model.Meshes[i].Effects[e].CurrentTechnique = model.Meshes[i].Effects[e].Techniques["ShadowTechnique"];
				}
				model.Meshes[i].Draw();

			}

		}


	}
}
