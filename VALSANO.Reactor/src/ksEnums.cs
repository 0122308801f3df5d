using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// Defines options allowed when performing query methods from ksQuery.
	///
	/// Some modes can be combined with bitwise operations:
	/// For example, NO_BLOCK | EXCLUDE_OVERLAPS as an input for cdOverlap methods only checks if any overlapping object
	/// is a trigger colliders or touching.
	///
	/// Note: In PhysX, queries process differently depending on whether the swept shape starts out intersecting a potentially
	/// blocking object or not. Raycasting will generate a hitTypes of NONE for the hit object in this case, as such a hit is to be considered non-blocking,
	/// while sweeps will consider it a blocking hit.
	/// </summary>
	[Flags]
	public enum ksQueryFlags : ushort
	{
		STATIC = (1 << 0),
		// If set, any PxShape that is a part of a PxRigidStatic will be considered for intersection with a query.
		// See the PxFilterFlags section for more details. Filtering: returnPxFilterFlag::eSUPPRESS;
		DYNAMIC = (1 << 1),
		// If set, any PxShape that is a part of a PxRigidDynamic will be considered for intersection with a query.
		// See the PxFilterFlags section for more details. Filtering: returnPxFilterFlag::eSUPPRESS;
		// Note: Every object must be marked as either PxQueryFlag::eSTATIC or PxQueryFlag::eDYNAMIC; otherwise the query
		// system will not check for objects against that query (this might be useful if, for example, static shapes needed
		// to receive events for raycasts but did not want to be included in sweeps or overlap queries).

		EXCLUDE_OVERLAPS = (1 << 3),
		//! If set excludes eBLOCK results in *overlap* queries.
		//! Filtering: returnPxFilterFlag::eSUPPRESS;

		NO_BLOCK = (1 << 5),
		//! Forces all blocking hit results to be reported as touching hits, such that nothing is blocking.
		//! Filtering: returnPxFilterFlag::eSUPPRESS;

		EXCLUDE_TOUCHES = (1 << 6),
		//! If set, overlap results will ignore all touching touch results. This can be used to return only eBLOCK results to a sweep or raycast.
		//! Filtering: returnPxFilterFlag::eSUPPRESS;

		USE_DISABLED_COLLIDERS = 1 << 7,
		//! If set, the query will include ksICollider that are set to enabled = false

		DEFAULT = STATIC | DYNAMIC | EXCLUDE_OVERLAPS,
		//! Displays the default settings that queries will use.  Use bitwise addition to use any other combination
		//! Example:
		//! If you need a query with .NO_BLOCK, that would be:
		//! var newFlag = ksQueryFlags.DEFAULT | ksQueryFlags.NO_BLOCK;

		// Flags above PHYS_X_FLAGS are read by the client's predictors and filters, not by the physics.
		IsDynamic = 1 << 8,
		IsKinematic = 1 << 9,
		IsTrigger = 1 << 10,
		NoAutoBlockFilter = 1 << 11,
		EDGES = 1 << 12,
		ONLY_STATIC = 1 << 13,
		PREFER_DYNAMIC = 1 << 14,
		SORT_HIT_LIST = 1 << 15,

		PHYS_X_FLAGS = (1 << 6) - 1
	}

	/// <summary>
	/// Represents negotiated hit types when processing query parameters.
	/// </summary>
	public enum ksQueryHitTypes
	{
		NONE = 0,
		TOUCH = 1 << 0,
		BLOCK = 1 << 1
	}

	public enum ksQueryObjectTypes
	{
		NONE = 0,
		SHAPE = 1,
		COLLIDER = 2,
		ENTITY = 3
	}

	/// <summary>
	/// Defines return types for ksQuery methods.
	/// </summary>
	public enum ksQueryResultTypes
	{
		/// <summary>
		/// Can return any hit, non-deterministic.
		/// </summary>
		ANY,

		/// <summary>
		/// Returns nearest hit.
		/// </summary>
		NEAREST,

		/// <summary>
		/// Returns all hits
		/// </summary>
		MULTIPLE
	}

	public enum ksQueryTypes
	{
		RAYCAST,
		OVERLAP,
		SWEEP
	}

	[Flags]
	public enum ksRigidBodyConstraints : byte
	{
		FREEZE_POSITION_X = 0x02,
		FREEZE_POSITION_Y = 0x04,
		FREEZE_POSITION_Z = 0x08,

		FREEZE_ROTATION_X = 0x10,
		FREEZE_ROTATION_Y = 0x20,
		FREEZE_ROTATION_Z = 0x40,

		NONE = 0x00,

		FREEZE_POSITION = FREEZE_POSITION_X | FREEZE_POSITION_Y | FREEZE_POSITION_Z,
		FREEZE_ROTATION = FREEZE_ROTATION_X | FREEZE_ROTATION_Y | FREEZE_ROTATION_Z,
		FREEZE_ALL = FREEZE_POSITION | FREEZE_ROTATION
	}

	[Flags]
	public enum ksRigidBody2DConstraints : byte
	{
		FREEZE_POSITION_X = 0x02,
		FREEZE_POSITION_Y = 0x04,
		FREEZE_ROTATION = 0x40,

		NONE = 0x00,

		FREEZE_POSITION = FREEZE_POSITION_X | FREEZE_POSITION_Y,
		FREEZE_ALL = FREEZE_POSITION | FREEZE_ROTATION
	}

	public enum ksRigidBodyModes : int
	{
		DEFAULT = -1,
		RIGID_BODY_3D = 0,
		RIGID_BODY_2D = 1
	}
}
