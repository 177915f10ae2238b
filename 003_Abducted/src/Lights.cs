/*
 * Holds map light entities in a shared static list and answers which light is nearest a point.
 * AddLight parses a light entity's key values (position, falloff kind, color scaled to 0–1,
 * optional distance and style) and appends the light to the list. The closest-light queries then
 * scan that list in insertion order. AddLightEnv builds a separate constant environment light with
 * a fixed direction. It returns gamma-adjusted ambient and environment colors and does not add
 * that light to the list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    class Lights
    {
        /// <summary>
        /// Falloff kind; a Constant light wins every closest-light query, as the scans below show.
        /// </summary>
        enum Type
        {
            Linear,
            Quadratic,
            Constant
        };

        private Vector3 position;

        public Vector4 Color
        {
            get { return color; }
        }

        private float distance;

        private Type type;

        private Vector4 color;

        private Vector4 ambientColor;

        private BSPLoader.Level.WorldLight.Style style;

        public Vector3 Position
        {
            get { return position; }
        }

        public Vector3 Direction
        {
            // Returns the stored position; for the light made by AddLightEnv, that value is a unit
            // direction.
            get { return position; }
        }

        public Vector4 Ambient
        {
            get { return ambientColor; }
        }

        /// <summary>
        /// Shared by all callers and only ever appended to; the queries below read it in insertion
        /// order.
        /// </summary>
        private static List<Lights> lights = new List<Lights>();

        public static Vector3 GetClosestLightPosition(Vector3 Position)
        {
            Lights closestLight = null;
            float closestDistance = 0;
            foreach (Lights light in lights)
            {
                // The first Constant light in list order is returned at once, however far away it
                // is, ahead of any attenuated light.
                if (light.type == Type.Constant)
                {
                    return light.Position;
                }

                // Squared distance keeps the same ordering as true distance without needing a
                // square root.
                float distance = Vector3.DistanceSquared(light.Position, Position);
                if (closestLight == null || (distance < closestDistance))
                {
                    closestLight = light;
                    closestDistance = distance;
                }
            }

            // On an empty list closestLight is still null, so this dereference throws;
            // GetClosestLight returns null in that case instead.
            return closestLight.Position;
        }

        public static Lights GetClosestLight(Vector3 Position)
        {
            Lights closestLight = null;
            float closestDistance = 0;
            foreach (Lights light in lights)
            {
                if (light.type == Type.Constant)
                {
                    return light;
                }

                float distance = Vector3.DistanceSquared(light.Position, Position);
                if (closestLight == null || (distance < closestDistance))
                {
                    closestLight = light;
                    closestDistance = distance;
                }
            }

            return closestLight;
        }

        public static void AddLight(BSPLoader.Level.Entity lightEntity)
        {
            Lights light = new Lights();
            light.position = BSPLoader.BSPConvert.ConvertVector3(BSPLoader.BSPConvert.ConvertToVector3(lightEntity.keyvalues["origin"][0]));

            // Quadratic wins when both flags are "1"; a light with neither flag set to "1" becomes
            // Constant.
            bool Quadratic = lightEntity.keyvalues.ContainsKey("_quadratic_attn") && lightEntity.keyvalues["_quadratic_attn"][0] == "1";
            bool Linear = lightEntity.keyvalues.ContainsKey("_linear_attn") && lightEntity.keyvalues["_linear_attn"][0] == "1";
            if (Quadratic)
                light.type = Type.Quadratic;
            else if (Linear)
                light.type = Type.Linear;
            else
                light.type = Type.Constant;

            // Color components are divided by 255, so a channel of 255 becomes 1.0.
            light.color = BSPLoader.BSPConvert.ConvertToVector4(lightEntity.keyvalues["_light"][0]) / 255f;

            // Distance and style are optional and keep their zero defaults when their keys are
            // absent.
            if (lightEntity.keyvalues.ContainsKey("_distance"))
                light.distance = BSPLoader.BSPConvert.ToSingle(lightEntity.keyvalues["_distance"][0]);

            if (lightEntity.keyvalues.ContainsKey("style"))
            {
                Int32 stored_style = BSPLoader.BSPConvert.ToInt32(lightEntity.keyvalues["style"][0]);
                light.style = (BSPLoader.Level.WorldLight.Style)stored_style;
            }

            lights.Add(light);
        }

        public static Lights AddLightEnv(BSPLoader.Level.Entity lightEntity, out Vector3 ambient, out Vector3 environment)
        {
            Lights light = new Lights();
            // Position holds a fixed unit direction between +X and +Y, and Constant makes this
            // light win closest-light queries wherever it is listed.
            light.position = Vector3.Normalize(new Vector3(1, 1, 0));
            light.type = Type.Constant;
            light.color = BSPLoader.BSPConvert.ConvertToVector4(lightEntity.keyvalues["_light"][0]) / 255f;
            light.distance = 0;
            light.ambientColor = BSPLoader.BSPConvert.ConvertToVector4(lightEntity.keyvalues["_ambient"][0]) / 255f;

            // Each channel is raised to the power 1/2.2; an ambient channel of 0.25 becomes about
            // 0.533.
            float gamma = 1.0f / 2.2f;
            Vector3 vec = new Vector3(light.ambientColor.X, light.ambientColor.Y, light.ambientColor.Z);
            ambient = new Vector3((float)Math.Pow(vec.X, gamma), (float)Math.Pow(vec.Y, gamma), (float)Math.Pow(vec.Z, gamma));

            // The light color is boosted by 1.5 before the same curve, so 0.4 becomes 0.6 and then
            // about 0.793; the fourth color component is dropped.
            vec = new Vector3(light.color.X, light.color.Y, light.color.Z) * 1.5f;
            environment = new Vector3((float)Math.Pow(vec.X, gamma), (float)Math.Pow(vec.Y, gamma), (float)Math.Pow(vec.Z, gamma));
            return light;
        }
    }
}
