using System;
using Microsoft.Xna.Framework;

namespace Abducted
{
    /// <summary>
    /// Hands bone and world transforms and the cameras from the update to the draw: the update writes a slot's
    /// transforms and commits the frame, the draw saves the last committed frame and reads it.
    /// </summary>
    static class DrawInfo
    {
        class Slot
        {
            public Matrix[] update, committed, draw;
            public bool updateLive, committedLive, drawLive;   // updated since the slot was last cleared
        }

        static readonly object sync = new object();
        static Slot[] slots;
        static int slotCount;
        static Vector3[] cameraPosition = new Vector3[2], cameraTarget = new Vector3[2];
        static Vector3[] committedPosition = new Vector3[2], committedTarget = new Vector3[2];

        /// <summary>
        /// Frames committed since the last draw.
        /// </summary>
        public static int CommitCount;
        public static Vector3 CameraPosition0, CameraTarget0, CameraPosition1, CameraTarget1;

        public static void InitDrawInfo(int count)
        {
            slots = new Slot[count];
            slotCount = 0;
        }

        /// <summary>
        /// A new slot of count transforms; -1 when all are taken.
        /// </summary>
        public static int GetDrawIndex(int count)
        {
            if (slotCount == slots.Length)
                return -1;
            Slot slot = new Slot();
            slot.update = new Matrix[count];
            slot.committed = new Matrix[count];
            slot.draw = new Matrix[count];
            slots[slotCount] = slot;
            return slotCount++;
        }

        public static void UpdateDrawInfo(int index, Matrix[] transforms)
        {
            Slot slot = slots[index];
            Array.Copy(transforms, slot.update, Math.Min(transforms.Length, slot.update.Length));
            slot.updateLive = true;
        }

        public static void ClearDrawInfo(int index)
        {
            if (index < 0)
                return;
            Array.Clear(slots[index].update, 0, slots[index].update.Length);
            slots[index].updateLive = false;
        }

        public static void UpdateCamera(Camera camera, int index)
        {
            cameraPosition[index] = camera.CameraPosition;
            cameraTarget[index] = camera.CameraTarget;
        }

        public static Matrix[] GetDrawInfo(int index)
        {
            return slots[index].draw;
        }

        public static bool GetGlowInfo(int index)
        {
            return slots[index].drawLive;
        }

        /// <summary>
        /// The update finished a frame; threaded when the update runs beside the draw.
        /// </summary>
        public static void CommitDrawInfo(bool threaded)
        {
            if (threaded)
                lock (sync)
                    Commit();
            else
                Commit();
        }

        /// <summary>
        /// The draw takes the last committed frame.
        /// </summary>
        public static void SaveDrawInfo(bool threaded)
        {
            if (threaded)
                lock (sync)
                    Save();
            else
                Save();
        }

        static void Commit()
        {
            for (int i = 0; i < slotCount; i++)
            {
                Array.Copy(slots[i].update, slots[i].committed, slots[i].update.Length);
                slots[i].committedLive = slots[i].updateLive;
            }
            Array.Copy(cameraPosition, committedPosition, 2);
            Array.Copy(cameraTarget, committedTarget, 2);
            CommitCount++;
        }

        static void Save()
        {
            for (int i = 0; i < slotCount; i++)
            {
                Array.Copy(slots[i].committed, slots[i].draw, slots[i].committed.Length);
                slots[i].drawLive = slots[i].committedLive;
            }
            CameraPosition0 = committedPosition[0];
            CameraTarget0 = committedTarget[0];
            CameraPosition1 = committedPosition[1];
            CameraTarget1 = committedTarget[1];
            CommitCount = 0;
        }
    }
}
