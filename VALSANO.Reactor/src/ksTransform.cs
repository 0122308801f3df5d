/*
 * A writable transform: position, rotation and scale, each setter marking its part dirty so that
 * the physics and character controllers know which parts were written since the flags were last
 * cleared. ksTransform2D is its view in the XY plane.
 */
using System;

namespace VALSANO.Reactor
{
	public class ksTransform : ksIReadOnlyTransform
	{
		[Flags]
		public enum DirtyFlags
		{
			None = 0,
			PositionDirtyFlag = 1 << 0,
			RotationDirtyFlag = 1 << 1,
			ScaleDirtyFlag = 1 << 2
		}

		private ksVector3 m_position = ksVector3.Zero;
		private ksQuaternion m_rotation = ksQuaternion.Identity;
		private ksVector3 m_scale = ksVector3.One;
		private DirtyFlags m_dirtyFlags;

		public ksVector3 Position { get { return m_position; } set { m_position = value; m_dirtyFlags |= DirtyFlags.PositionDirtyFlag; } }
		public ksQuaternion Rotation { get { return m_rotation; } set { m_rotation = value; m_dirtyFlags |= DirtyFlags.RotationDirtyFlag; } }
		public ksVector3 Scale { get { return m_scale; } set { m_scale = value; m_dirtyFlags |= DirtyFlags.ScaleDirtyFlag; } }

		public bool IsDirty(DirtyFlags flags) { return (m_dirtyFlags & flags) != 0; }
	}

	public class ksTransform2D : ksIReadOnlyTransform2D
	{
		private readonly ksTransform m_transform;

		public ksTransform2D(ksTransform transform) { m_transform = transform; }

		public ksVector2 Position { get { return m_transform.Position.XY; } }
		/// <summary>Degrees about the Z axis.</summary>
		public float Rotation { get { return RotationRadians * (180f / (float)Math.PI); } }
		/// <summary>The heading of the rotated right axis in the XY plane.</summary>
		public float RotationRadians { get { return (ksVector3.Right * m_transform.Rotation).XY.ToRadians(); } }
		public ksVector2 Scale { get { return m_transform.Scale.XY; } }
	}
}
