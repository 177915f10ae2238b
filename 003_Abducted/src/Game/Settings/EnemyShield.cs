using Microsoft.Xna.Framework;

namespace Abducted
{
    /// <summary>
    /// The shields enemies carry (the grunt's in its right hand, the steam jack's on Bone27), hit-tested around the shield bone.
    /// A shield is held at its middle, so it is taken as a sphere about the bone, sized for each model.
    /// </summary>
    static class EnemyShield
    {
        static float[] shieldRadius;

        public static void Initialize()
        {
            shieldRadius = new float[EnemyManager.EnemyModelType.MaxEnemyTypes];
            shieldRadius[EnemyManager.EnemyModelType.Grunt] = 12.0f;
            shieldRadius[EnemyManager.EnemyModelType.SteamJack] = 16.0f;
        }

        /// <summary>
        /// Whether the ray meets the shield of an enemy of the given model type whose shield bone has the given world transform;
        /// distance is how far along the ray it does.
        /// </summary>
        public static bool Intersects(int enemyModelType, Matrix shieldTransform, Ray ray, out float distance)
        {
            float? hit = ray.Intersects(new BoundingSphere(shieldTransform.Translation, shieldRadius[enemyModelType]));
            distance = hit ?? 0.0f;
            return hit.HasValue;
        }
    }
}
