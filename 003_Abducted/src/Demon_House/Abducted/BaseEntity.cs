namespace Abducted
{
    using System;
    using Microsoft.Xna.Framework;
    using static BSPLoader.Level;
    using Microsoft.Xna.Framework.Audio;
    using BehaviorTrees;

    /// <summary>
    /// This is a base entity class for an active game entity.
    /// </summary>
    class BaseEntity : CollisionEntity
    {
        /// <summary>
        /// Whether we are a player, puppet, monster, etc.
        /// </summary>
        protected int entityType = 0;

        /// <summary>
        /// If you change the position during collision detection you should 
        /// pass in newPosition and reset the position when done.
        /// </summary>
        protected Vector3 position;

        /// <summary>
        /// We don't really need a rotation, but stuff may be in there.
        /// </summary>
        protected Vector3 rotation;

        /// <summary>
        /// A string with the name of our entity.
        /// </summary>
        protected string name;

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        public Vector3 Position
        {
            get
            {
                return this.position;
            }

            set
            {
                this.position = value;
            }
        }

        /// <summary>
        /// Gets the rotation.
        /// </summary>
        public Vector3 Rotation
        {
            get
            {
                return this.rotation;
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Gets the entity type.
        /// </summary>
        public int EntityType
        {
            get
            {
                return this.entityType;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseEntity"/> class.
        /// </summary>
        public BaseEntity() 
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseEntity"/> class.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="position">
        /// The position.
        /// </param>
        public BaseEntity(String name, Vector3 position)
        {
            this.name = name;
            this.position = position;
        }

        /// <summary>
        /// Initializes the specified game mgr.
        /// </summary>
        /// <param name="gameMgr">
        /// The game mgr.
        /// </param>
        public virtual void Initialize(GameMgr gameMgr)
        {
        }

        /// <summary>
        /// Draws the specified view index.
        /// </summary>
        /// <param name="viewIndex">
        /// Index of the view.
        /// </param>
        /// <param name="frustum">
        /// The frustum.
        /// </param>
        /// <returns>
        /// </returns>
        public virtual bool Draw(int viewIndex, BoundingFrustum frustum)
        {
            return false;
        }      
    }
}
