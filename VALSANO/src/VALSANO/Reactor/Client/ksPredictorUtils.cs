using System;

namespace VALSANO.Reactor.Client {
    /// <summary>
    /// Provides operations for manipulating an entity to behave similarly to
    /// the prediction room simulation.
    /// </summary>
    public class ksPredictorUtils {
        /// <summary>
        /// Apply controller updates to the transform.
        /// </summary>
        /// <param name="entity">Entity</param>
        /// <param name="transform">Transform.</param>
        /// <param name="unscaledDeltaTime">Unscaled delta time.</param>
        /// <param name="timeScale">Time scale.</param>
        /// <param name="input">Input.  Providing a pre-filled input value and settings will mock the
        /// local player, enabling local input to be used to emulate them.</param>
        public static void UpdateController(ksBaseEntity entity, ksTransformState transform, float unscaledDeltaTime,
            float timeScale, ksInput input = null) {

            // The controller runs on its own transform, so the state is copied in before the
            // update and copied back after it.
            ksPlayerController controller = entity.PlayerController;
            ksTransform controllerTransform = controller.Transform;
            controllerTransform.Position = transform.Position;
            controllerTransform.Rotation = transform.Rotation;
            controllerTransform.Scale = transform.Scale;
            // Update controller
            float unscaledTime = controller.Time.UnscaledDelta;
            float timeSc = controller.Time.TimeScale;
            controller.Time.UnscaledDelta = unscaledDeltaTime;
            controller.Time.TimeScale = timeScale;

            // Input is replaced only when one is given; otherwise the controller runs with its
            // current input.
            ksInput prevInput = controller.Input;
            if (input != null) {
                controller.Input = input;
            }

            // Exceptions from controller code are handled here so the time and input restoration
            // below still runs.
            try {
                controller.Update();
            } catch (Exception e) {
                ksExceptionHandler.Handle("Exception caught in player controller update.", e);
            }

            controller.Time.UnscaledDelta = unscaledTime;
            controller.Time.TimeScale = timeSc;

            // The supplied input is marked used and the controller gets its own input back.
            if (input != null) {
                input.Use();
                controller.Input = prevInput;
            }

            transform.Position = controllerTransform.Position;
            transform.Rotation = controllerTransform.Rotation;
            transform.Scale = controllerTransform.Scale;
        }

        /// <summary>
        /// Applies rigid body or 2d rigid body motion to the specified entity's transform using the
        /// specified delta time, and optional sweep parameters.  Included sweep parameters will cause
        /// the applied motion to be pre-processed by sweeping the motion against static room geometry
        /// to determine whether or not entities are intersecting.  If they are, the entity will be
        /// slid against those obstructions and moved to the edge of collision.
        /// </summary>
        /// <param name="entity">Entity.</param>
        /// <param name="transform">Stateful transform.</param>
        /// <param name="deltaTime">Delta time in seconds.</param>
        /// <param name="sweepSlideParams">Optional: Sweep/Slide parameters.  If provided, the motion will be pre-processed
        /// by a sweep operation, through which collision slowing will be applied, then the entity will be
        /// slid against any collision that occurred.</param>
        public static void ApplyRigidBodyMotion(ksBaseEntity entity, ksTransformState transform,
            float deltaTime, ksSweepSlideParams sweepSlideParams = null) {

            ksVector3 position = transform.Position;
            ksQuaternion rotation = transform.Rotation;
            bool isKinematic = false;

            // A 3D rigid body takes precedence over a 2D one. An entity with neither leaves the
            // transform untouched.
            if (entity.RigidBody != null) {
                ApplyRigidBodyMotion(entity.RigidBody, deltaTime, entity.BaseRoom.Gravity, ref position, ref rotation);
                isKinematic = entity.RigidBody.IsKinematic;
            } else if (entity.RigidBody2D != null) {
                ApplyRigidBody2DMotion(entity.RigidBody2D, deltaTime, entity.BaseRoom.Gravity.XY, ref position, ref rotation);
                isKinematic = entity.RigidBody2D.IsKinematic;
            } else {
                return;
            }

            // Update the transform after the movement and rotations above.
            // If this is a kinematic entity, we can early-out.
            if (isKinematic || sweepSlideParams == null) {
                transform.Position = position;
                transform.Rotation = rotation;
                return;
            }

            // Kinematic bodies and calls without sweep parameters took the integrated pose above.
            // Otherwise the sweep runs from the stored position to the integrated one, against
            // static geometry only.
            sweepSlideParams.Entity = entity;
            sweepSlideParams.ExcludeEntity = entity;
            sweepSlideParams.Filter = m_simulationFilter;
            sweepSlideParams.Flags = (ksQueryFlags.EDGES | ksQueryFlags.ONLY_STATIC |
                ksQueryFlags.PREFER_DYNAMIC | ksQueryFlags.SORT_HIT_LIST);
            sweepSlideParams.Origin = transform.Position;
            sweepSlideParams.End = position;
            sweepSlideParams.Rotation = rotation;

            // A caller-supplied collision callback is kept. Only an empty one gets the default,
            // which cancels velocity along the hit normal.
            if (sweepSlideParams.CollideCallback == null) {
                sweepSlideParams.CollideCallback = HandleCollision;
            }

            entity.BaseRoom.Physics.SweepAndSlide(sweepSlideParams, out position);

            ksVector3 depenePos;

            // After sliding, any correction that Depenetrate measures at the slid position is
            // added before the pose is stored.
            sweepSlideParams.Origin = position;
            if (entity.BaseRoom.Physics.Depenetrate(sweepSlideParams, out depenePos, null,
                sweepSlideParams.SeparationOffset)) {
                position += depenePos;
            }

            transform.Position = position;
            transform.Rotation = rotation;
        }

        /// <summary>
        /// Applies rigid body motion (3d) to the specified position and rotation.
        /// </summary>
        /// <param name="deltaTime">Delta time in seconds.</param>
        /// <param name="gravity">World gravity.</param>
        private static void ApplyRigidBodyMotion(ksIRigidBody rigidBody, float deltaTime, ksVector3 gravity,
            ref ksVector3 position, ref ksQuaternion rotation) {

            // Kinematic movement and rotation accumulate between steps. Each is applied once and
            // reset so the next step does not repeat it. Velocity and gravity are not used for
            // kinematic bodies.
            if (rigidBody.IsKinematic) {
                // Apply accumulated kinematic changes to position and rotation
                if (rigidBody.KinematicMovement != ksVector3.Zero) {
                    position += rigidBody.KinematicMovement;
                    rigidBody.KinematicMovement = ksVector3.Zero;
                }

                if (rigidBody.KinematicRotation != ksQuaternion.Identity) {
                    rotation *= rigidBody.KinematicRotation;
                    rigidBody.KinematicRotation = ksQuaternion.Identity;
                }

                return;
            }

            // Force is handled by the server.

            // Update rotation
            rotation = ksQuaternion.AddAngularDisplacement(rotation, rigidBody.AngularVelocity * deltaTime);

            // Update linear velocity from gravity
            if (rigidBody.UseGravity) {
                // Gravity changes the stored velocity before it is integrated, so the new velocity
                // moves the body in this same step. For example, velocity 0, gravity -9.8 on Y and
                // a 0.1 s step give velocity -0.98 and a move of -0.098.
                rigidBody.Velocity += gravity * deltaTime;
            }

            // Integrate velocity into position
            position += rigidBody.Velocity * deltaTime;
        }

        /// <summary>
        /// Applies rigid body motion (2d) to the specified position and rotation.
        /// </summary>
        /// <param name="deltaTime">Delta time in seconds.</param>
        /// <param name="gravity">World gravity.</param>
        private static void ApplyRigidBody2DMotion(ksIRigidBody2D rigidBody, float deltaTime, ksVector2 gravity,
            ref ksVector3 position, ref ksQuaternion rotation) {

            // 2D kinematic rotation is an angle about the forward axis. It multiplies on the left
            // of the current rotation, the opposite operand order to the 3D case.
            if (rigidBody.IsKinematic) {
                if (rigidBody.KinematicMovement != ksVector2.Zero) {
                    position += new ksVector3(rigidBody.KinematicMovement.X, rigidBody.KinematicMovement.Y, 0.0f);
                    rigidBody.KinematicMovement = ksVector2.Zero;
                }

                if (rigidBody.KinematicRotationRadians != 0.0f) {
                    rotation = ksQuaternion.FromAxisAngleRadians(ksVector3.Forward, rigidBody.KinematicRotationRadians) * rotation;
                    rigidBody.KinematicRotationRadians = 0.0f;
                }

                return;
            }

            // Update rotation
            rotation = ksQuaternion.AddAngularDisplacement(rotation, new ksVector3(0.0f, 0.0f, rigidBody.AngularVelocity * deltaTime));

            // Update linear velocity from gravity
            if (rigidBody.UseGravity) {
                // As in 3D, gravity updates velocity before integration. Only the velocity's X and
                // Y are integrated, so 2D motion never changes the position's Z.
                rigidBody.Velocity += gravity * deltaTime;
            }

            // Integrate velocity into position
            position += new ksVector3(rigidBody.Velocity.X, rigidBody.Velocity.Y, 0.0f) * deltaTime;
        }

        /// <summary>
        /// Handles collision that occurs during rigid body movement.
        /// </summary>
        /// <returns><c>true</c>, if collision was handled, <c>false</c> otherwise.</returns>
        private static bool HandleCollision(ksSweepResult hit, ksSweepSlideParams args, ksVector3 direction,
            ksSweepSlideParams.CallbackStates state) {

            // Entity is the entity assigned in ApplyRigidBodyMotion, so the cast holds for this
            // default callback.
            ksBaseEntity entity = (ksBaseEntity)args.Entity;

            if (entity.RigidBody != null) {
                // Removing the velocity component along the hit normal leaves only the sliding
                // part. For example, velocity (3, -4, 0) against normal (0, 1, 0) becomes (3, 0,
                // 0). The hit is always reported as handled.
                entity.RigidBody.Velocity -= ksVector3.Project(entity.RigidBody.Velocity, hit.Normal);
            } else if (entity.RigidBody2D != null) {
                entity.RigidBody2D.Velocity -= ksVector2.Project(entity.RigidBody2D.Velocity, hit.Normal.XY);
            }

            return true;
        }

        #region DEPRECATED

        // Filter for reuse
        private static ksSimulationFilter m_simulationFilter = new ksSimulationFilter();

        [Flags, Obsolete]
        public enum PhysicsFlags {
            NONE = 0,
            APPLY_VELOCITY = (1 << 0),
            APPLY_ANGULAR_VELOCITY = (1 << 1),
            APPLY_GRAVITY = (1 << 2),
            SWEEP_AND_SLIDE = (1 << 3),
            APPLY_KINEMATIC_MOTION = (1 << 4),
            /// <summary>
            /// ALL sets all eight low bits, including bits no flag above uses.
            /// </summary>
            ALL = 255
        }

        #endregion
    }
}
