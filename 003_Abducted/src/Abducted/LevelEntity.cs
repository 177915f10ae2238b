using Microsoft.Xna.Framework;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// Checkpoint data.
    /// </summary>
    [System.Serializable]
    public struct ScriptCheckPointData
    {
        /// <summary>
        /// Whether we are enabled.
        /// </summary>
        public bool Enabled;

        /// <summary>
        /// Whether we are triggered.
        /// </summary>
        public bool Triggered;

        /// <summary>
        /// Our entity name.
        /// </summary>
        public string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptCheckPointData"/> struct.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="enabled">
        /// if set to <c>true</c> [enabled].
        /// </param>
        /// <param name="triggered">
        /// if set to <c>true</c> [triggered].
        /// </param>
        public ScriptCheckPointData(string name, bool enabled, bool triggered)
        {
            this.Enabled = enabled;
            this.Triggered = triggered;
            this.name = name;
        }
    }

    /// <summary>
    /// The level entity.
    /// </summary>
    internal abstract class LevelEntity : BaseEntity
    {
        #region Methods

        /// <summary>
        /// The set check point.
        /// </summary>
        public abstract void SetCheckPoint();

        /// <summary>
        /// The restore check point.
        /// </summary>
        public abstract void RestoreCheckPoint();

        /// <summary>
        /// The enable.
        /// </summary>
        public virtual void Enable()
        {
        }

        /// <summary>
        /// The disable.
        /// </summary>
        public virtual void Disable()
        {
        }

        #endregion
    }
}
