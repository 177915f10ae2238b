/*
 * Builds navigation hint nodes from level entity key/value data and registers them with the game
 * manager. CreateHintNode reads the origin and angles, then applies the keys it recognises. A node
 * that has a group key is added to a named HintNodeGroup in gameMgr.hintGroups, which is created
 * on first use; otherwise it goes into the flat gameMgr.hintNodes list. HintNodeGroup.FindClosest
 * lets callers choose the nearest node in a group within a squared-distance limit.
 * CreateAssaultNode sets only a position and adds the node to gameMgr.assaultNodes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Abducted;
using BSPLoader;
using GeometricIntersection;
using static BSPLoader.Level;

namespace Abducted
{
    class HintNodeGroup : List<HintNode>
    {
        public string Name;

        public HintNodeGroup(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// Returns null when the group is empty or every node lies beyond the limit. The comparison
        /// uses squared distances, so the limit must be squared as well: a 10-unit radius is passed
        /// as 100.
        /// </summary>
        public HintNode FindClosest(Vector3 targetPosition, float maxDistanceSquared)
        {
            HintNode closest = null;
            // The zero is only a placeholder; the closest == null test makes sure the first node
            // within range is always accepted.
            float smallestDistance = 0;
            for (int i = 0; i < Count; i++)
            {
                float distSqr = Vector3.DistanceSquared(this[i].Position, targetPosition);
                if (distSqr > maxDistanceSquared) continue;
                // The comparison is strict, so when two nodes are equally close the earlier one is
                // kept.
                if (closest == null || distSqr < smallestDistance)
                {
                    closest = this[i];
                    smallestDistance = distSqr;
                }
            }
            return closest;
        }
    }

    class HintNode : BaseEntity
    {
        public enum Type{
            Ground,
            Air
        }
        [Flags]
        enum SpawnFlags
        {
            AllowJumpUp = 0x0001
        }
        enum HintFlags
        {
            /// <summary>
            /// Hint types are cast straight from the integer in the "hinttype" key, so numbers
            /// other than these two are stored without any check.
            /// </summary>
            CrouchCoverMedium = 100,
            CrouchCoverLow = 101
        }

        SpawnFlags spawnFlags;
        HintFlags hintFlags;
        Type type;
        /// <summary>
        /// Starts true and is cleared only when "starthintdisabled" is exactly "1".
        /// </summary>
        public bool Enabled;

        public static HintNode CreateHintNode(GameMgr gameMgr, Entity entity, Type type)
        {
            HintNode node = new HintNode();
            node.type = type;
            node.Enabled = true;

            bool groupExist = false;

            string position = entity.keyvalues["origin"][0];
            node.position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(position));

            string angles = entity.keyvalues["angles"][0];
            node.rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(angles));

            foreach (string key in entity.keyvalues.Keys)
            {
                // Keys are compared in lower case, so their case in the level data does not
                // matter, and only the first value of each key is used.
                switch (key.ToLower())
                {
                    case "spawnflags":
                        node.spawnFlags = (SpawnFlags)BSPConvert.ToInt32(entity.keyvalues[key][0]);
                        break;
                    case "hinttype":
                        node.hintFlags = (HintFlags)BSPConvert.ToInt32(entity.keyvalues[key][0]);
                        break;
                    case "targetname":
                        node.name = entity.keyvalues[key][0];
                        break;
                    case "starthintdisabled":
                        switch (entity.keyvalues[key][0])
                        {
                            // Any value other than "1" leaves the node enabled.
                            case "1":
                                node.Enabled = false;
                                break;
                        }
                        break;
                    case "group":
                        string group = entity.keyvalues[key][0];
                        // A group is created the first time a node names it; later nodes with that
                        // name join the same group.
                        if (!gameMgr.hintGroups.ContainsKey(group))
                        {
                            gameMgr.hintGroups.Add(group, new HintNodeGroup(group));
                        }
                        gameMgr.hintGroups[group].Add(node);
                        groupExist = true;
                        break;
                }
            }

            // Nodes without a group key go into the flat hintNodes list.
            if (!groupExist)
            {
                gameMgr.hintNodes.Add(node);
            }
            // Only nodes that start disabled are added to the entity list.
            if (!node.Enabled)
            {
                gameMgr.Entities.Add(node);
            }

            return node;
        }

        public static HintNode CreateAssaultNode(GameMgr gameMgr, Entity entity)
        {
            HintNode node = new HintNode();

            string position = entity.keyvalues["origin"][0];
            node.position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(position));

            // Assault nodes keep only a position; type, flags and name stay at their defaults.
            gameMgr.assaultNodes.Add(node);
            return node;
        }

    }
}
