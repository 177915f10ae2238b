namespace Abducted
{
    // Physics parameters
    class PhysicsParams
    {
        // Default physics parameters
        // Move data
        public float MoveAcceleration = 700.0f;
        /// <summary>
        /// The product 3000*3 is computed as an int when compiling, giving 9000, then stored as a
        /// float. Each Init below replaces it with 180.
        /// </summary>
        public float MaxMoveSpeed = 3000*3;
        public float GroundDragFactor = 0.8f;
        public float AirDragFactor = 0.85f;

        // Jump data

        public float MaxJumpTime = 0.65f;
        public float JumpLaunchVelocity = 3000f;
        /// <summary>
        /// These defaults (gravity -3000, max fall 1000) match none of the enemy tables below. They
        /// only reach objects that are never passed to an Init.
        /// </summary>
        public float GravityAcceleration = -3000;
        public float MaxFallSpeed = 1000f;
        /// <summary>
        /// JumpControlPower, MaxJumpTime and JumpLaunchVelocity have the same value in every enemy
        /// table below, so they vary only between PhysicsParams and the tables.
        /// </summary>
        public float JumpControlPower = 0.14f;
    }


    /// <summary>
    /// Parameters for enemy Skeleton
    /// </summary>
    static class SkeletonPhysics
    {
        // Constants to use for all physics parameters for Skeleton
        // Move data
        public const float MoveAcceleration = 700 ;           // Player will accelerate by this amount per second until max move speed is reached
        public const float MaxMoveSpeed = 180;               // Player can't move faster than this max speed in either direction
        public const float GroundDragFactor = 0.8f;         // When player is on ground and not holding input, velocity is multiplied by this factor per second
        public const float AirDragFactor = 0.85f;           // When player is in the air and not holding input, velocity is multiplied by this factor per second

        // Jump data
        public const float MaxJumpTime = 0.65f;                  // Max time before player begins to fall, if holding jump button
        /// <summary>
        /// 3000 is far above MaxFallSpeed 800 and MaxMoveSpeed 180, and all four enemy tables share
        /// it.
        /// </summary>
        public const float JumpLaunchVelocity = 3000f;              // Velocity added to y-component of player's velocity at beginning of jump
        public const float GravityAcceleration = -1000;         // Acceleration in y-direction due to gravity
        public const float MaxFallSpeed = 800;                  // Always check player's y-velocity first against this max value
        public const float JumpControlPower = 0.14f;            // Amount of power player is allowed to control trajectory of the jump during jump time


        /// <summary>
        /// Overwrites all nine fields of pp, so none of the PhysicsParams defaults survive, and pp
        /// must not be null. A field added to PhysicsParams but not copied here keeps its default.
        /// </summary>
        public static void Init(PhysicsParams pp)
        {
            pp.MoveAcceleration = MoveAcceleration;
            pp.MaxMoveSpeed = MaxMoveSpeed;
            pp.GroundDragFactor = GroundDragFactor;
            pp.AirDragFactor = AirDragFactor;
            pp.MaxJumpTime = MaxJumpTime;
            pp.JumpLaunchVelocity = JumpLaunchVelocity;
            pp.GravityAcceleration = GravityAcceleration;
            pp.MaxFallSpeed = MaxFallSpeed;
            pp.JumpControlPower = JumpControlPower;
        }

    }

    /// <summary>
    /// Same values as SkeletonPhysics except GroundDragFactor 0.85 and GravityAcceleration -700.
    /// </summary>
    static class CopterPhysics
    {
        // Constants to use for all physics parameters for Copter
        // Move data
        public const float MoveAcceleration = 700;           // Player will accelerate by this amount per second until max move speed is reached
        public const float MaxMoveSpeed = 180;               // Player can't move faster than this max speed in either direction
        public const float GroundDragFactor = 0.85f;         // When player is on ground and not holding input, velocity is multiplied by this factor per second
        public const float AirDragFactor = 0.85f;           // When player is in the air and not holding input, velocity is multiplied by this factor per second

        // Jump data
        public const float MaxJumpTime = 0.65f;                 // Max time before player begins to fall, if holding jump button
        public const float JumpLaunchVelocity = 3000f;          // Velocity added to y-component of player's velocity at beginning of jump
        public const float GravityAcceleration = -700;         // Acceleration in y-direction due to gravity
        public const float MaxFallSpeed = 800;                  // Always check player's y-velocity first against this max value
        public const float JumpControlPower = 0.14f;            // Amount of power player is allowed to control trajectory of the jump during jump time


        public static void Init(PhysicsParams pp)
        {
            pp.MoveAcceleration = MoveAcceleration;
            pp.MaxMoveSpeed = MaxMoveSpeed;
            pp.GroundDragFactor = GroundDragFactor;
            pp.AirDragFactor = AirDragFactor;
            pp.MaxJumpTime = MaxJumpTime;
            pp.JumpLaunchVelocity = JumpLaunchVelocity;
            pp.GravityAcceleration = GravityAcceleration;
            pp.MaxFallSpeed = MaxFallSpeed;
            pp.JumpControlPower = JumpControlPower;
        }

    }

    /// <summary>
    /// Differs from CopterPhysics in GroundDragFactor 0.95, GravityAcceleration -900 and
    /// MaxFallSpeed 1500. The other six values match.
    /// </summary>
    static class CopterPhysics2
    {
        // Constants to use for all physics parameters for Copter (variant)
        // Move data
        public const float MoveAcceleration = 700;           // Player will accelerate by this amount per second until max move speed is reached
        public const float MaxMoveSpeed = 180;               // Player can't move faster than this max speed in either direction
        /// <summary>
        /// 0.95 keeps more speed than the 0.85 of CopterPhysics: from 180, one application leaves
        /// 171 instead of 153.
        /// </summary>
        public const float GroundDragFactor = 0.95f;         // When player is on ground and not holding input, velocity is multiplied by this factor per second
        public const float AirDragFactor = 0.85f;           // When player is in the air and not holding input, velocity is multiplied by this factor per second

        // Jump data
        public const float MaxJumpTime = 0.65f;                 // Max time before player begins to fall, if holding jump button
        public const float JumpLaunchVelocity = 3000f;          // Velocity added to y-component of player's velocity at beginning of jump
        public const float GravityAcceleration = -900;         // Acceleration in y-direction due to gravity
        public const float MaxFallSpeed = 1500;                  // Always check player's y-velocity first against this max value
        public const float JumpControlPower = 0.14f;            // Amount of power player is allowed to control trajectory of the jump during jump time


        public static void Init(PhysicsParams pp)
        {
            pp.MoveAcceleration = MoveAcceleration;
            pp.MaxMoveSpeed = MaxMoveSpeed;
            pp.GroundDragFactor = GroundDragFactor;
            pp.AirDragFactor = AirDragFactor;
            pp.MaxJumpTime = MaxJumpTime;
            pp.JumpLaunchVelocity = JumpLaunchVelocity;
            pp.GravityAcceleration = GravityAcceleration;
            pp.MaxFallSpeed = MaxFallSpeed;
            pp.JumpControlPower = JumpControlPower;
        }

    }


    /// <summary>
    /// Same values as SkeletonPhysics except MoveAcceleration 600.
    /// </summary>
    static class MechPhysics
    {
        // Constants to use for all physics parameters for Mech
        // Move data
        public const float MoveAcceleration = 600;           // Player accel
        public const float MaxMoveSpeed = 180;               // Player can't move faster than this max speed in either direction
        public const float GroundDragFactor = 0.8f;         // When player slow
        public const float AirDragFactor = 0.85f;           // In air drag

        // Jump data
        public const float MaxJumpTime = 0.65f;                  // Max jump time before fall
        public const float JumpLaunchVelocity = 3000f;              // Jump max
        public const float GravityAcceleration = -1000;  // gravity accel 
        public const float MaxFallSpeed = 800;                  // Max fall speed
        public const float JumpControlPower = 0.14f;            // during jump how much substeering


        public static void Init(PhysicsParams pp)
        {
            pp.MoveAcceleration = MoveAcceleration;
            pp.MaxMoveSpeed = MaxMoveSpeed;
            pp.GroundDragFactor = GroundDragFactor;
            pp.AirDragFactor = AirDragFactor;
            pp.MaxJumpTime = MaxJumpTime;
            pp.JumpLaunchVelocity = JumpLaunchVelocity;
            pp.GravityAcceleration = GravityAcceleration;
            pp.MaxFallSpeed = MaxFallSpeed;
            pp.JumpControlPower = JumpControlPower;
        }

    }
}
