/*
 * Extends the sweep settings with limits for sliding after a hit: per-slide and total angle limits
 * in degrees, a separation offset, an iteration cap and an optional callback. Each angle is kept
 * alongside its cosine, which the property setters recompute through CosDeg. Every constructor
 * assigns the angles through those properties so the cosines stay in step, while CopyTo copies the
 * stored angles and cosines directly. The callback receives the hit, these settings, a direction
 * and a CallbackStates value.
 */
using System;

namespace VALSANO.Reactor
{
	public class ksSweepSlideParams : ksSweepParams
	{
		/// <summary>
		/// The default of -1 lies outside the [0, 180) range that CosDeg accepts, so
		/// CosMaxSlideAngle starts as NaN.
		/// </summary>
		public const float MAX_SLIDE_ANGLE = -1f; // Boundaries in degrees
		/// <summary>
		/// 90 degrees gives CosMaxTotalSlideAngle the cosine of pi/2, which is close to 0.
		/// </summary>
		public const float MAX_TOTAL_SLIDE_ANGLE = 90f;
		public const float SEPARATION_OFFSET = 0.0001f;
		public const int MAX_ITERATIONS = 4;

		public enum CallbackStates
		{
			NEW_SWEEP,
			ITERATION_LIMIT_REACHED,
			ANGLE_LIMIT_REACHED
		}

		/// <summary>
		/// If this returns true, the sweep locator will continue to do new sweeps under the
		/// assumption that the user has set a new sweep direction.
		/// The state will indicate the state flow of the locator. A NEW_SWEEP means that a new
		/// result has been fabricated, which can be problematic because if no new direction has been
		/// provided it will fly into a loop (until iteration limit has been reached). If the state
		/// changes to anything else and the user refrains from changing the value of the returned
		/// hit direction as it results in multiple callbacks from the same point, the slide locator
		/// will abort its operation and return the hit.
		/// </summary>
		public delegate bool CollideHandler(ksSweepResult hit, ksSweepSlideParams args, ksVector3 direction,
			CallbackStates state);

		/// <summary>
		/// May be null; no constructor requires a callback.
		/// </summary>
		public CollideHandler CollideCallback;

		private float m_maxSlideAngle = MAX_SLIDE_ANGLE;
		private float m_maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE;
		/// <summary>
		/// Cached from m_maxSlideAngle. It is recomputed only by the MaxSlideAngle setter and the
		/// constructors, so writing the angle field anywhere else would leave it stale.
		/// </summary>
		private float m_cosMaxSlideAngle;
		private float m_cosMaxTotalSlideAngle;
		/// <summary>
		/// This field and MaxIterations accept any value; nothing checks them for negatives or
		/// zero.
		/// </summary>
		public float SeparationOffset = SEPARATION_OFFSET;
		/// <summary>
		/// Counts the cartesian distance and collider iterations. Iteration count exceeding this
		/// limit will terminate slide locator.
		/// </summary>
		public int MaxIterations = MAX_ITERATIONS;

		public float MaxSlideAngle
		{
			get { return m_maxSlideAngle; }
			set
			{
				m_maxSlideAngle = value;
				// For example, 60 stores a cosine of 0.5, and 200 stores NaN.
				m_cosMaxSlideAngle = CosDeg(value);
			}
		}

		/// <summary>
		/// A NaN value compares false against every number, including itself.
		/// </summary>
		public float CosMaxSlideAngle
		{
			get { return m_cosMaxSlideAngle; }
		}

		public float MaxTotalSlideAngle
		{
			get { return m_maxTotalSlideAngle; }
			set
			{
				m_maxTotalSlideAngle = value;
				m_cosMaxTotalSlideAngle = CosDeg(value);
			}
		}

		public float CosMaxTotalSlideAngle
		{
			get { return m_cosMaxTotalSlideAngle; }
		}

		public ksSweepSlideParams()
		{
			// Field initializers set the angles without going through the setters, so the caches
			// are filled here. Without this step both cosines would stay 0.
			m_cosMaxSlideAngle = CosDeg(m_maxSlideAngle);
			m_cosMaxTotalSlideAngle = CosDeg(m_maxTotalSlideAngle);
		}

		#region Shape

		/// <summary>
		/// Each constructor passes the sweep arguments to the matching base constructor, then
		/// assigns the five slide settings. A new setting must be added to all ten argument-taking
		/// constructors and to CopyTo.
		/// </summary>
		public ksSweepSlideParams(ksShape shape, ksVector3 origin, ksQuaternion rotation,
			ksVector3 direction, float distance,
			ksIQueryFilter filter = null, ksIEntity excludeEntity = null, ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(shape, origin, rotation, direction, distance, filter, excludeEntity, flags)
		{
			// Assigned through the property so CosMaxSlideAngle is recomputed.
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		public ksSweepSlideParams(ksShape shape, ksVector3 origin, ksVector3 end, ksQuaternion rotation,
			ksIQueryFilter filter = null, ksIEntity excludeEntity = null, ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(shape, origin, end, rotation, filter, excludeEntity, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		#endregion
		#region Entity

		public ksSweepSlideParams(ksIEntity entity, ksVector3 direction, float distance,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(entity, direction, distance, filter, colliderFilter, excludeSelf, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		public ksSweepSlideParams(ksIEntity entity, ksVector3 end,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(entity, end, filter, colliderFilter, excludeSelf, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		public ksSweepSlideParams(ksIEntity entity, ksVector3 origin, ksQuaternion rotation,
			ksVector3 direction, float distance,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(entity, origin, rotation, direction, distance, filter, colliderFilter, excludeSelf, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		public ksSweepSlideParams(ksIEntity entity, ksVector3 origin, ksVector3 end, ksQuaternion rotation,
			ksIQueryFilter filter = null, ksIEntityQueryColliderFilter colliderFilter = null,
			bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(entity, origin, end, rotation, filter, colliderFilter, excludeSelf, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		#endregion
		#region Collider

		public ksSweepSlideParams(ksICollider collider, ksVector3 direction, float distance,
			ksIQueryFilter filter = null, bool excludeColliderEntity = true,
			ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(collider, direction, distance, filter, excludeColliderEntity, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		public ksSweepSlideParams(ksICollider collider, ksVector3 end,
			ksIQueryFilter filter = null, bool excludeColliderEntity = true,
			ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(collider, end, filter, excludeColliderEntity, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		public ksSweepSlideParams(ksICollider collider, ksVector3 origin, ksQuaternion rotation,
			ksVector3 direction, float distance, ksIQueryFilter filter = null, bool excludeColliderEntity = true,
			ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(collider, origin, rotation, direction, distance, filter, excludeColliderEntity, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		public ksSweepSlideParams(ksICollider collider, ksVector3 origin, ksVector3 end,
			ksQuaternion rotation,
			ksIQueryFilter filter = null, bool excludeColliderEntity = true, ksQueryFlags flags = ksQueryFlags.DEFAULT,
			float maxSlideAngle = MAX_SLIDE_ANGLE, float maxTotalSlideAngle = MAX_TOTAL_SLIDE_ANGLE,
			float separationOffset = SEPARATION_OFFSET, int maxIterations = MAX_ITERATIONS,
			CollideHandler collideCallback = null)
			: base(collider, origin, end, rotation, filter, excludeColliderEntity, flags)
		{
			MaxSlideAngle = maxSlideAngle;
			MaxTotalSlideAngle = maxTotalSlideAngle;
			SeparationOffset = separationOffset;
			MaxIterations = maxIterations;
			CollideCallback = collideCallback;
		}

		#endregion

		/// <summary>
		/// Hides ksSweepParams.CopyTo instead of overriding it. The slide fields are copied only
		/// when both source and target are typed as ksSweepSlideParams at the call.
		/// </summary>
		public void CopyTo(ksSweepSlideParams target)
		{
			base.CopyTo(target);
			// The cached cosines are copied rather than recomputed, so the target matches the
			// source exactly, NaN included.
			target.m_maxSlideAngle = m_maxSlideAngle;
			target.m_maxTotalSlideAngle = m_maxTotalSlideAngle;
			target.m_cosMaxSlideAngle = m_cosMaxSlideAngle;
			target.m_cosMaxTotalSlideAngle = m_cosMaxTotalSlideAngle;
			target.SeparationOffset = SeparationOffset;
			target.MaxIterations = MaxIterations;
			// The delegate reference is shared, so both objects invoke the same handler.
			target.CollideCallback = CollideCallback;
		}

		/// <summary>
		/// Cosine of an angle in degrees. Angles outside [0, 180) give NaN; an angle of 0 gives 1.
		/// </summary>
		private float CosDeg(float degrees)
		{
			// For example, -1 and 180 both give NaN, while 179.9 is accepted.
			if ((degrees < 0f) || (degrees >= 180f))
			{
				return float.NaN;
			}

			if (degrees == 0f)
			{
				return 1f;
			}

			// Multiplies by pi/180, so 60 degrees becomes about 1.0472 radians, giving a cosine of
			// about 0.5.
			return ksMath.Cos(degrees * 0.017453292f); // Degrees to radians
		}
	}
}
