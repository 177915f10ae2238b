using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace BSPLoader
{
    public class StaticModelInfo
    {
        public class Bone
        {
            public String Name;
            public Vector3 Position;
        }

        public BoundingBox Bounds;
        public List<Bone> Bones;
        public bool aligned;        // bone positions are relative to the model's root
    }
}
