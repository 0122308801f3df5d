/*
 * Declares the contracts for 3D and 2D physics bodies, character controllers, colliders, entities
 * and their read-only transforms, and web requests, along with flag and force-mode enums. The
 * types refer to each other: a collider exposes its entity, an entity exposes its transforms and
 * properties, and a controller reports contact through collision flags. No behaviour is defined
 * here; each member is a signature that an implementing type must supply.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;

namespace VALSANO.Reactor
{
	/// <summary>
	/// A 3D body whose velocity and kinematic motion can be written, while mass, drag, gravity use
	/// and constraints are read-only through this contract.
	/// </summary>
	public interface ksIRigidBody
	{
		// Variables
		ksVector3 Velocity { get; set; }
		ksVector3 AngularVelocity { get; set; }

		ksVector3 KinematicMovement { get; set; }
		ksQuaternion KinematicRotation { get; set; }

		float Mass { get; }
		float Drag { get; }
		float AngularDrag { get; }

		bool UseGravity { get; }
		bool IsKinematic { get; }

		ksRigidBodyConstraints Constraints { get; }
		ksVector3 CenterOfMass { get; }

		// Methods
		void ClearKinematicMotion();
	}

	/// <summary>
	/// Mirrors the 3D body in the plane, where rotation is a single float offered as both
	/// KinematicRotation and KinematicRotationRadians.
	/// </summary>
	public interface ksIRigidBody2D
	{
		// Variables
		ksVector2 Velocity { get; set; }
		float AngularVelocity { get; set; }

		ksVector2 KinematicMovement { get; set; }
		float KinematicRotation { get; set; }
		float KinematicRotationRadians { get; set; }

		float Mass { get; }
		float Drag { get; }
		float AngularDrag { get; }

		bool UseGravity { get; }
		bool IsKinematic { get; }

		ksRigidBody2DConstraints Constraints { get; }
		ksVector2 CenterOfMass { get; }

		// Methods
		void ClearKinematicMotion();
	}

	public interface ksICharacterController
	{
		// Variables
		float SlopeLimit { get; set; }
		float StepOffset { get; set; }
		float SkinWidth { get; set; }
		float MinMoveDistance { get; set; }
		ksVector3 Offset { get; set; }
		float Radius { get; set; }
		float Height { get; set; }
		bool EnableOverlapRecovery { get; set; }
		bool DetectCollisions { get; set; }

		ksCharacterControllerCollisionFlags CollisionFlags { get; }
		bool IsGrounded { get; }
		ksVector3 Velocity { get; }

		// Events
		event ksCharacterControllerEvents.ColliderHitHandler OnColliderHit;

		// Methods
		bool SimpleMove(ksVector3 velocity);
		ksCharacterControllerCollisionFlags Move(ksVector3 motion);
	}

	/// <summary>
	/// Bits combine, so SIDES | BELOW gives 5, and NONE means no bit is set.
	/// </summary>
	[Flags]
	public enum ksCharacterControllerCollisionFlags : int
	{
		NONE = 0,
		SIDES = 1,
		ABOVE = 2,
		BELOW = 4
	}

	/// <summary>
	/// Impulse and Acceleration share the values 1 and 2 with IMPULSE and ACCELERATION, so either
	/// spelling names the same mode.
	/// </summary>
	public enum ksForceMode : byte
	{
		FORCE,
		IMPULSE,
		ACCELERATION,
		VELOCITY,
		// Scaled by the body's mass before they reach the physics, as FORCE and IMPULSE.
		MASS_FORCE,
		MASS_IMPULSE,

		Impulse = IMPULSE,
		Acceleration = ACCELERATION
	}

	public interface ksIBufferable
	{
		byte[] GetBytes();
		void FromBytes(byte[] buffer);
	}

	public interface ksICollider
	{
		// Variables
		ksIEntity Entity { get; }
		float ContactOffset { get; }
		bool IsEnabled { get; set; }
		bool IsQueryCollider { get; set; }
		bool IsSimulationCollider { get; set; }
		bool IsTrigger { get; set; }
		ksCollisionFilter CollisionFilter { get; set; }
		ksBounds Bounds { get; }
	}

	public interface ksIEntity
	{
		uint Id { get; }
		string Type { get; }

		bool IsDestroyed { get; }

		ksIReadOnlyTransform Transform { get; }

		#region Transform Aliases
		/// <summary>
		/// Marked obsolete, so code that uses these aliases compiles with a warning naming the
		/// Transform member to use instead.
		/// </summary>
		[Obsolete("Use Transform.Position instead.")]
		ksVector3 Position { get; }

		[Obsolete("Use Transform.Rotation instead.")]
		ksQuaternion Rotation { get; }

		[Obsolete("Use Transform.Scale instead.")]
		ksVector3 Scale { get; }
		#endregion

		ksIReadOnlyTransform2D Transform2D { get; }
		
		#region Transform2D Aliases
		[Obsolete("Use Transform2D.Position instead.")]
		ksVector2 Position2D { get; }

		[Obsolete("Use Transform2D.Rotation instead.")]
		float Rotation2D { get; }

		[Obsolete("Use Transform2D.RotationRadians instead.")]
		float RotationRadians2D { get; }

		[Obsolete("Use Transform2D.Scale instead.")]
		ksVector2 Scale2D { get; }
		#endregion

		ksPropertyMap Properties { get; }

		ksCollisionFilter CollisionFilter { get; }
	}

	public interface ksIReadOnlyTransform
	{
		ksVector3 Position { get; }
		ksQuaternion Rotation { get; }
		ksVector3 Scale { get; }
	}

	public interface ksIReadOnlyTransform2D
	{
		ksVector2 Position { get; }
		float Rotation { get; }
		float RotationRadians { get; }
		ksVector2 Scale { get; }
	}

	/// <summary>
	/// Every parameter after url defaults to null, so a factory can be called with a URL alone.
	/// </summary>
	public delegate ksIWebRequest ksIWebRequestFactory(string url, WebHeaderCollection headers = null, string method = null, ksJSON request = null, object stateObject = null);

	public interface ksIWebRequest
	{
		string Method { get; }
		string URL { get; }
		ksJSON JSON { get; }
		WebHeaderCollection Headers { get; }
		bool IsDone { get; }
		ksWebResponse Response { get; }
	}
}
