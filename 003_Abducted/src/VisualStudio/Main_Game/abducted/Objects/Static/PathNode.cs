/*
 * Builds path nodes from level entity key/value data and links them by name. CreatePathNode fills
 * a new node from the entity's keys and registers it in gameMgr.pathNodes under its targetname.
 * GetTargetNode must be called only after the target node has been created, because it turns the
 * stored target name into a node reference. Last is the only property with a setter and is not set
 * here.
 */
using System;

using Microsoft.Xna.Framework;

using BSPLoader;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    class PathNode : BaseEntity
    {
        public PathNode Target
        {
            get { return target; }
        }

        public PathNode Last
        {
            get { return last; }
            set { last = value; }
        }

        public int Wait
        {
            get { return wait; }
        }

        public float Speed
        {
            get { return speed; }
        }

        string targetName;
        PathNode target;
        PathNode last;
        int wait;
        float speed;

        /// <summary>
        /// Flags lets the bits combine, so a spawnflags value of 3 sets both WaitForRetrigger and
        /// TeleportHere.
        /// </summary>
        [Flags]
        enum SpawnFlags
        {
            WaitForRetrigger = 1<<0,
            TeleportHere = 1<<1
        }

        SpawnFlags spawnFlags;

        public static PathNode CreatePathNode(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            PathNode node = new PathNode();

            // Origin and angles are read without a check, so both keys must be present; the
            // remaining keys are optional.
            string stringPosition = entity.keyvalues["origin"][0];
            node.position = BSPLoader.BSPConvert.ConvertVector3(BSPLoader.BSPConvert.ConvertToVector3(stringPosition));
            string stringAngles = entity.keyvalues["angles"][0];
            node.rotation = BSPLoader.BSPConvert.ConvertVector3(BSPLoader.BSPConvert.ConvertToVector3(stringAngles));

            foreach (string key in entity.keyvalues.Keys)
            {
                // Keys are compared in lower case, so "Target" and "target" both match, and
                // unknown keys are ignored.
                switch (key.ToLower())
                {
                    case "spawnflags":                        
                        node.spawnFlags = (SpawnFlags)BSPConvert.ToInt32(entity.keyvalues[key][0]);
                        break;
                    case "target":                        
                        node.targetName = entity.keyvalues[key][0];
                        break;
                    case "targetname":
                        node.name = entity.keyvalues[key][0];                        
                        break;
                    case "wait":
                        node.wait = BSPConvert.ToInt32(entity.keyvalues[key][0]);
                        break;
                    case "speed":
                        node.speed = BSPConvert.ToSingle(entity.keyvalues[key][0]);
                        break;
                }
            }
            // The node is registered under the name taken from targetname, which GetTargetNode
            // later uses as the lookup key.
            gameMgr.pathNodes.Add(node.name, node);
            return node;
        }

        public void GetTargetNode(GameMgr gameMgr)
        {
            // With no target key the target stays null.
            if (!String.IsNullOrEmpty(targetName))
            {
                target = gameMgr.pathNodes[targetName];
            }
        }
    }
}
