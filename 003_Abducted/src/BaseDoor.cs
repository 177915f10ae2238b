/*
 * Base for door models: keeps a door state that starts Closed and a cantUse flag readable through
 * CantUse, derives IsOpen and IsLocked from that state, and declares virtual hooks for opening,
 * closing, locking, keys, timers, checkpoints, navigation and drawing. The defaults do nothing,
 * return true or return a fresh DoorCheckPointData, so a subclass overrides only what its door
 * supports.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using String = System.String;
using StringComparison = System.StringComparison;

namespace Abducted
{
    class BaseDoor : BaseModel
    {
        protected bool cantUse = false;
        public bool CantUse
        {
            get { return cantUse; }
        }

        protected enum DoorState
        {
            Locked,
            Locking,
            Open,
            Closed,
            Opening,
            Closing,
        }

        /// <summary>
        /// Only the settled state counts: a door in Opening or Closing reports false here, and one
        /// in Locking reports false from IsLocked.
        /// </summary>
        public bool IsOpen {
            get {
                return doorState == DoorState.Open;
            }
        }

        public bool IsLocked {
            get {
                return doorState == DoorState.Locked;
            }
        }

        protected DoorState doorState = DoorState.Closed;

        public virtual DoorCheckPointData GetCheckPoint() { return new DoorCheckPointData(); }
        public virtual void RestoreCheckPoint(DoorCheckPointData checkPoint) { }

        public virtual void RunClose(int index) { }
        public virtual bool RunOpenClose(int index, Vector3 playerPosition) { return true; }
        public virtual bool RunOpen(int index, Vector3 playerPosition) { return true; }
        public virtual void RunSetOpen(int index) { }
        public virtual void RunSetClose(int index) { }
        public virtual void RunLock(int index) { }
        public virtual void RunUnlock(int index) { }
        public virtual void AddKey(Vector3 playerPosition) { }
        public virtual void ResetTimer(int index, Vector3 playerPosition) { }
        public virtual void SetNavigation() { }
        public virtual bool CheckDoor() { return true; }
        public virtual void Draw(GraphicsDevice graphics, Camera camera) { }
    }
}
