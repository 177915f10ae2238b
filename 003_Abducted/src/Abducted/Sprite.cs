/*
 * Batches billboard sprites by texture. Each Sprite owns one texture and effect plus the
 * SpriteInstance objects placed with it, and SpriteManager keys Sprite objects by texture name.
 * Instances are registered through AddSprite, after which InitSprites sizes every buffer from the
 * final counts. Each frame, instance Draw calls queue the instance on its Sprite and the Sprite on
 * the manager. CommitDrawList snapshots those queues, CopyDrawList merges each snapshot into one
 * vertex and index batch per Sprite, and DrawList issues one indexed draw per effect pass for each
 * batch.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{

	/// <summary>
	/// One placed sprite: a quad of four billboard vertices and six indices, plus a collision box,
	/// which its Sprite later merges into a shared batch.
	/// </summary>
	class SpriteInstance : BaseEntity
	{
		/// <summary>
		/// All four vertices share Position, and only their texture coordinates tell the corners
		/// apart, so any spread into a quad has to happen in the effect, which receives SpriteSize
		/// = 32 * scale (scale 2 gives 64). flip reverses the winding of both triangles: 0,1,2 /
		/// 2,1,3 becomes 0,2,1 / 1,2,3.
		/// </summary>
		public void FillVertices(Vector3 Position, bool flip, float scale, float frameRate)
		{

			Vector2 textureCoordinateUpperLeft = new Vector2(0f, 0f);
			Vector2 textureCoordinateLowerLeft = new Vector2(0f, 1f);
			Vector2 textureCoordinateUpperRight = new Vector2(1f, 0f);
			Vector2 textureCoordinateLowerRight = new Vector2(1f, 1f);

			for (int i = 0; i < 4; i++)
			{
				Vertices[i].Normal = Vector3.Up;
				Vertices[i].Color = Color.White;
				Vertices[i].SpriteSize = 32 * scale;
				Vertices[i].AlphaValue = 1;
				Vertices[i].Rotation = 0;
				Vertices[i].Time = 0;
				Vertices[i].Frame = frameRate;
			}

			Vertices[3].Position = Position;
			Vertices[3].TextureCoordinate = textureCoordinateUpperLeft;
			Vertices[2].Position = Position;
			Vertices[2].TextureCoordinate = textureCoordinateUpperRight;
			Vertices[1].Position = Position;
			Vertices[1].TextureCoordinate = textureCoordinateLowerLeft;
			Vertices[0].Position = Position;
			Vertices[0].TextureCoordinate = textureCoordinateLowerRight;

			if (flip)
			{
				Indexes[0] = 0;
				Indexes[1] = 2;
				Indexes[2] = 1;
				Indexes[3] = 1;
				Indexes[4] = 2;
				Indexes[5] = 3;
			}
			else
			{
				Indexes[0] = 0;
				Indexes[1] = 1;
				Indexes[2] = 2;
				Indexes[3] = 2;
				Indexes[4] = 1;
				Indexes[5] = 3;
			}

		}

		/// <summary>
		/// Same as the other overload, except that Normal is the given axis rather than Vector3.Up.
		/// </summary>
		public void FillVertices(Vector3 Position, Vector3 axis, bool flip, float scale, float frameRate)
		{

			Vector2 textureCoordinateUpperLeft = new Vector2(0f, 0f);
			Vector2 textureCoordinateLowerLeft = new Vector2(0f, 1f);
			Vector2 textureCoordinateUpperRight = new Vector2(1f, 0f);
			Vector2 textureCoordinateLowerRight = new Vector2(1f, 1f);

			for (int i = 0; i < 4; i++)
			{
				Vertices[i].Normal = axis;
				Vertices[i].Color = Color.White;
				Vertices[i].SpriteSize = 32 * scale;
				Vertices[i].AlphaValue = 1;
				Vertices[i].Rotation = 0;
				Vertices[i].Time = 0;
				Vertices[i].Frame = frameRate;
			}

			Vertices[3].Position = Position;
			Vertices[3].TextureCoordinate = textureCoordinateUpperLeft;
			Vertices[2].Position = Position;
			Vertices[2].TextureCoordinate = textureCoordinateUpperRight;
			Vertices[1].Position = Position;
			Vertices[1].TextureCoordinate = textureCoordinateLowerLeft;
			Vertices[0].Position = Position;
			Vertices[0].TextureCoordinate = textureCoordinateLowerRight;

			if (flip)
			{
				Indexes[0] = 0;
				Indexes[1] = 2;
				Indexes[2] = 1;
				Indexes[3] = 1;
				Indexes[4] = 2;
				Indexes[5] = 3;
			}
			else
			{
				Indexes[0] = 0;
				Indexes[1] = 1;
				Indexes[2] = 2;
				Indexes[3] = 2;
				Indexes[4] = 1;
				Indexes[5] = 3;
			}

		}

		/// <summary>
		/// The collision box extends scale times the texture's width, height and width on each side
		/// of origin: a 64x32 texture at scale 0.5 gives half extents (32, 16, 32). The quad is
		/// always built unflipped, and the box is registered only when a level is given.
		/// </summary>
		public SpriteInstance(GameLevel level, Texture2D texture, Sprite sprite, Vector3 origin, float scale, float frameRate)
		{
			this.sprite = sprite;
			entityType = 4;

			Vertices = new Particle3D.BillboardVertex[4];
			Indexes = new short[6];

			Vector3 temp = new Vector3(texture.Width, texture.Height, texture.Width);
			Vector3 min = (float)scale * temp;
			Vector3 bbMin = origin - min;
			Vector3 bbMax = origin + min;

			FillVertices(origin, false, scale, frameRate);

			if (level != null)
			{
				CollisionRoutines.AddCollisionEntity(level, 0, new BoundingBox(bbMin, bbMax), this);
			}

		}

		/// <summary>
		/// Axis variant of the constructor above; it passes axis through to FillVertices.
		/// </summary>
		public SpriteInstance(GameLevel level, Texture2D texture, Sprite sprite, Vector3 origin, Vector3 axis, float scale, float frameRate)
		{
			this.sprite = sprite;
			entityType = 4;

			Vertices = new Particle3D.BillboardVertex[4];
			Indexes = new short[6];

			Vector3 temp = new Vector3(texture.Width, texture.Height, texture.Width);
			Vector3 min = (float)scale * temp;
			Vector3 bbMin = origin - min;
			Vector3 bbMax = origin + min;

			FillVertices(origin, axis, false, scale, frameRate);

			if (level != null)
			{
				CollisionRoutines.AddCollisionEntity(level, 0, new BoundingBox(bbMin, bbMax), this);
			}

		}

		/// <summary>
		/// Queues this instance on its Sprite at most once between commits, because
		/// Sprite.CommitSpriteList is what clears Queued again; this keeps the pending list within
		/// its SpriteCount capacity.
		/// </summary>
		public void Draw(Camera camera, TimeSpan ElapsedGameTime)
		{
			if (!Queued)
			{
				sprite.AddDrawList(this);
			}
			Queued = true;
		}

		private Sprite sprite;
		public Particle3D.BillboardVertex[] Vertices;
		public short[] Indexes;
		public bool Queued;
	}

	/// <summary>
	/// Batch for one texture and effect. SpriteList1 collects queued instances, CommitSpriteList
	/// snapshots them into SpriteList2, and CopySpriteList flattens that snapshot into Vertices and
	/// Indexes for Draw.
	/// </summary>
	class Sprite
	{
		/// <summary>
		/// Caches the effect parameters by EffectNames slot so Draw can set them without name
		/// lookups.
		/// </summary>
		public Sprite(ContentManager content, SpriteManager spriteManager, string name, string effectName, int xFrames, int yFrames)
		{

			this.spriteManager = spriteManager;
			textureName = name;
			texture = content.Load<Texture2D>(name);


			quadEffect = content.Load<Effect>(effectName);

			this.xFrames = xFrames;
			this.yFrames = yFrames;

			effects[(int)EffectNames.Texture] = quadEffect.Parameters["particleTexture"];
			effects[(int)EffectNames.View] = quadEffect.Parameters["View"];
			effects[(int)EffectNames.Projection] = quadEffect.Parameters["Projection"];
			effects[(int)EffectNames.NumXFrames] = quadEffect.Parameters["NumXFrames"];
			effects[(int)EffectNames.NumYFrames] = quadEffect.Parameters["NumYFrames"];
			effects[(int)EffectNames.CurrentTime] = quadEffect.Parameters["CurrentTime"];

			effects[(int)EffectNames.Texture].SetValue(texture);

		}

		/// <summary>
		/// Drops every buffer; Init must run again before instances are queued or copied.
		/// </summary>
		public void ClearSprites()
		{
			SpriteList1 = null;
			SpriteList2 = null;
			Vertices = null;
			Indexes = null;
		}

		/// <summary>
		/// Buffer sizes come from SpriteCount, so every instance must be added before this call.
		/// </summary>
		public void Init(GraphicsDevice graphics)
		{
			SpriteList1 = new SpriteInstance[SpriteCount];
			SpriteList2 = new SpriteInstance[SpriteCount];
			Vertices = new Particle3D.BillboardVertex[SpriteCount * 4];
			Indexes = new short[SpriteCount * 6];
		}

		/// <summary>
		/// Builds the batch from all of SpriteList, ignoring the queues. Each instance's local
		/// indices are shifted by four per earlier instance, so instance 2's index 1 becomes 9.
		/// Because indices are shorts, this holds for up to 8192 instances.
		/// </summary>
		public void CopyAll()
		{
			queuedCount3 = SpriteCount;

			for (int i = 0; i < SpriteCount; i++)
			{
				Array.Copy(SpriteList[i].Vertices, 0, Vertices, (i * 4), 4);

				for (int j = 0; j < 6; j++)
				{
					Indexes[(i * 6) + j] = (short)(SpriteList[i].Indexes[j] + (i * 4));
				}
			}
		}

		/// <summary>
		/// The first instance since the last commit also queues this Sprite with the manager, so
		/// each Sprite appears once in the manager's pending list.
		/// </summary>
		public void AddDrawList(SpriteInstance Sprite)
		{

			SpriteList1[queuedCount1] = Sprite;
			queuedCount1++;

			if (!Queued)
			{
				spriteManager.QueueSprite(this);
				Queued = true;
			}
		}

		/// <summary>
		/// Clears each instance's Queued flag so it can queue again; queuedCount2 keeps the
		/// snapshot size while the pending count restarts at zero.
		/// </summary>
		public void CommitSpriteList()
		{
			queuedCount2 = queuedCount1;

			if (queuedCount2 > 0)
			{
				Array.Copy(SpriteList1, SpriteList2, queuedCount2);
				for (int index = 0; index < queuedCount2; index++)
					SpriteList1[index].Queued = false;
			}
			queuedCount1 = 0;
		}

		/// <summary>
		/// Same flattening as CopyAll, but over the committed snapshot; queuedCount3 becomes the
		/// count Draw renders.
		/// </summary>
		public void CopySpriteList()
		{

			queuedCount3 = queuedCount2;

			for (int i = 0; i < queuedCount3; i++)
			{
				Array.Copy(SpriteList2[i].Vertices, 0, Vertices, (i * 4), 4);

				for (int j = 0; j < 6; j++)
				{
					Indexes[(i * 6) + j] = (short)(SpriteList2[i].Indexes[j] + (i * 4));
				}
			}

		}

		/// <summary>
		/// time accumulates elapsed seconds across calls and feeds CurrentTime. Frame counts are
		/// written only when they are above 1, so a count of 1 leaves the parameter's prior value.
		/// Each pass draws queuedCount3 * 4 vertices as queuedCount3 * 2 triangles; 3 instances
		/// give 12 vertices and 6 triangles. The sampler state set here replaces the one DrawList
		/// sets.
		/// </summary>
		public void Draw(Camera camera, GraphicsDevice graphics, TimeSpan ElapsedGameTime)
		{

			time += (float)ElapsedGameTime.TotalSeconds;

			graphics.SamplerStates[0] = SamplerState.LinearWrap;
			graphics.BlendState = BlendState.Additive;

			effects[(int)EffectNames.Projection].SetValue(camera.Projection);
			effects[(int)EffectNames.View].SetValue(camera.View);
			effects[(int)EffectNames.Texture].SetValue(texture);

			if (xFrames > 1)
			{
				effects[(int)EffectNames.NumXFrames].SetValue(xFrames);
			}
			if (yFrames > 1)
			{
				effects[(int)EffectNames.NumYFrames].SetValue(yFrames);
			}
			effects[(int)EffectNames.CurrentTime].SetValue(time);

			for (int i = 0; i < quadEffect.CurrentTechnique.Passes.Count; i++)
			{
				quadEffect.CurrentTechnique.Passes[i].Apply();

				GameMgr.drawPrimitivesCount++;
				graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, Vertices, 0, queuedCount3 * 4, Indexes, 0, queuedCount3 * 2);

			}

		}

		/// <summary>
		/// Slots of the effects array; MaxEffects gives its length.
		/// </summary>
		enum EffectNames
		{
			Texture,
			World,
			View,
			Projection,
			NumXFrames,
			NumYFrames,
			CurrentTime,
			MaxEffects,
		}

		/// <summary>
		/// Every instance ever added; CopyAll reads it, and SpriteCount tracks its length.
		/// </summary>
		public List<SpriteInstance> SpriteList = new List<SpriteInstance>();
		public SpriteInstance[] SpriteList1;
		public SpriteInstance[] SpriteList2;
		public Particle3D.BillboardVertex[] Vertices;
		public short[] Indexes;
		/// <summary>
		/// Sizes of SpriteList1, SpriteList2 and the flattened batch, respectively.
		/// </summary>
		public int queuedCount1, queuedCount2, queuedCount3;
		/// <summary>
		/// Set while this Sprite is in the manager's pending list; CommitDrawList clears it.
		/// </summary>
		public bool Queued;

		public string textureName;
		public Texture2D texture;
		private int xFrames = 15;
		private int yFrames = 7;

		public int SpriteCount;
		private float time;
		private SpriteManager spriteManager;
		private Microsoft.Xna.Framework.Graphics.Effect quadEffect;
		private EffectParameter[] effects = new EffectParameter[(int)EffectNames.MaxEffects];
	}

	/// <summary>
	/// Owns one Sprite per texture name and runs the same three-stage hand-off at Sprite level:
	/// drawList1 collects queued Sprites, drawList2 holds the commit, and drawList3 is what
	/// DrawList renders.
	/// </summary>
	class SpriteManager
	{
		public void Clear()
		{
			foreach (Sprite sprite in Sprites.Values)
			{
				sprite.ClearSprites();
			}
			Sprites.Clear();
			drawList1 = null;
			drawList2 = null;
			drawList3 = null;
			drawCount1 = drawCount2 = drawCount3 = 0;
		}

		/// <summary>
		/// The first call for a name creates its Sprite; later calls reuse it, so their effect and
		/// frame counts are not applied. Each call adds one instance and raises SpriteCount to
		/// match.
		/// </summary>
		public void AddSprite(GameLevel level, ContentManager content, string name, string effect, Vector3 origin, float scale, float frameRate, int xFrames, int yFrames)
		{
			if (!Sprites.ContainsKey(name))
			{
				Sprites.Add(name, new Sprite(content, this, name, effect, xFrames, yFrames));
			}

			Sprite sprite = Sprites[name];

			sprite.SpriteList.Add(new SpriteInstance(level, sprite.texture, sprite, origin, scale, frameRate));

			sprite.SpriteCount = sprite.SpriteCount + 1;
		}

		public void AddSprite(GameLevel level, ContentManager content, string name, string effect, Vector3 origin, Vector3 axis, float scale, float frameRate, int xFrames, int yFrames)
		{
			if (!Sprites.ContainsKey(name))
			{
				Sprites.Add(name, new Sprite(content, this, name, effect, xFrames, yFrames));
			}

			Sprite sprite = Sprites[name];

			sprite.SpriteList.Add(new SpriteInstance(level, sprite.texture, sprite, origin, axis, scale, frameRate));

			sprite.SpriteCount = sprite.SpriteCount + 1;
		}

		/// <summary>
		/// Must follow every AddSprite call. With copyAll, each Sprite's batch is filled from all
		/// its instances at once, ready for DrawAll.
		/// </summary>
		public void InitSprites(GraphicsDevice graphics, bool copyAll)
		{
			foreach (Sprite sprite in Sprites.Values)
			{
				sprite.Init(graphics);
			}

			drawList1 = new Sprite[Sprites.Count];
			drawList2 = new Sprite[Sprites.Count];
			drawList3 = new Sprite[Sprites.Count];

			drawCount1 = drawCount2 = drawCount3 = 0;

			if (copyAll)
			{
				foreach (Sprite sprite in Sprites.Values)
				{
					sprite.CopyAll();
				}
			}
		}

		/// <summary>
		/// Capacity is Sprites.Count, and Sprite.AddDrawList calls this only once per Sprite
		/// between commits.
		/// </summary>
		public void QueueSprite(Sprite sprite)
		{
			drawList1[drawCount1++] = sprite;
		}

		/// <summary>
		/// Expected order is instance Draw calls, then this, then CopyDrawList, then DrawList. Each
		/// queued Sprite commits its instance list here and is unflagged so it can queue again.
		/// </summary>
		public void CommitDrawList()
		{

			drawCount2 = drawCount1;

			if (drawCount2 > 0)
			{
				Array.Copy(drawList1, drawList2, drawCount2);
				for (int index = 0; index < drawCount2; ++index)
				{
					drawList1[index].CommitSpriteList();
					drawList1[index].Queued = false;
				}
			}
			drawCount1 = 0;
		}

		/// <summary>
		/// Each committed Sprite builds its batch here, and drawCount3 becomes the count DrawList
		/// iterates.
		/// </summary>
		public void CopyDrawList()
		{

			drawCount3 = drawCount2;

			if (drawCount3 > 0)
			{
				Array.Copy(drawList2, drawList3, drawCount3);
				for (int index = 0; index < drawCount3; ++index)
					drawList2[index].CopySpriteList();
			}
		}

		/// <summary>
		/// Skips Sprites whose batch is empty.
		/// </summary>
		public void DrawList(Camera camera, GraphicsDevice graphics, TimeSpan ElapsedGame)
		{

			graphics.BlendState = BlendState.Additive;
			graphics.DepthStencilState = DepthStencilState.DepthRead;
			graphics.SamplerStates[0] = SamplerState.LinearClamp;

			for (int index = 0; index < drawCount3; ++index)
			{
				if (drawList3[index].queuedCount3 > 0)
				{
					drawList3[index].Draw(camera, graphics, ElapsedGame);
				}
			}
		}

		/// <summary>
		/// Draws every Sprite that has instances, using whatever batch its last CopyAll or
		/// CopySpriteList left.
		/// </summary>
		public void DrawAll(Camera camera, GraphicsDevice graphics, TimeSpan ElapsedGame)
		{

			graphics.BlendState = BlendState.Additive;
			graphics.DepthStencilState = DepthStencilState.DepthRead;
			graphics.SamplerStates[0] = SamplerState.LinearClamp;


			foreach (Sprite sprite in Sprites.Values)
			{
				if (sprite.SpriteCount > 0)
				{
					sprite.Draw(camera, graphics, ElapsedGame);
				}
			}

		}

		private Dictionary<String, Sprite> Sprites = new Dictionary<string, Sprite>();
		private Sprite[] drawList1;
		private Sprite[] drawList2;
		private Sprite[] drawList3;
		private int drawCount1;
		private int drawCount2;
		private int drawCount3;
	}
}
