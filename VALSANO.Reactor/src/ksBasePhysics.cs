/*
 * Defines the engine-neutral physics query surface. Subclasses implement raycasts, sweeps,
 * overlaps, penetration and closest-point queries, and this base builds movement helpers on top of
 * them. Depenetrate combines Overlap with ComputePenetration to sum a push-out vector, and
 * SweepAndSlide repeatedly calls SweepNearest, moving up to each hit and turning the leftover
 * motion along the contact. The obsolete overloads convert older argument lists into params
 * objects. SweepAndSlide changes the ksSweepSlideParams it is given while iterating, then restores
 * its origin, direction and distance before returning.
 */
using System;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
    public abstract class ksBasePhysics
    {
        /// <summary>
        /// m_autoSync is only stored and read here; SyncAll and SyncTransforms do nothing unless a
        /// subclass overrides them.
        /// </summary>
        private bool m_autoSync = true;

        protected ksVector3 m_gravity;

        public bool AutoSync
        {
            set { m_autoSync = value; }
            get { return m_autoSync; }
        }

        public ksVector3 Gravity => m_gravity;

        public virtual void SyncAll()
        {
        }

        public virtual void SyncTransforms()
        {
        }

        public abstract bool RaycastAny(ksRaycastParams args);
        public abstract bool RaycastNearest(ksRaycastParams args, out ksRaycastResult hit);
        public abstract ksQueryHitResults<ksRaycastResult> Raycast(ksRaycastParams args);

        [Obsolete("Use an overloaded method instead.")]
        public List<ksRaycastResult> Raycast(ksVector3 origin, ksVector3 direction, float distance,
            bool includeOverlaps = false, ksQueryFlags flags = ksQueryFlags.DEFAULT,
            uint groupMask = uint.MaxValue, uint maxResults = 255)
        {
            // includeOverlaps decides the EXCLUDE_OVERLAPS bit, overriding whatever the caller put
            // in flags for that bit.
            if (includeOverlaps)
                flags &= ~ksQueryFlags.EXCLUDE_OVERLAPS;
            else
                flags |= ksQueryFlags.EXCLUDE_OVERLAPS;

            // Only the Touches list of the combined result is returned.
            return Raycast(new ksRaycastParams(origin, direction, distance,
                new ksGroupMaskFilter(groupMask))
            {
                Flags = flags
            }).Touches;
        }

        public abstract bool SweepAny(ksSweepParams args);
        public abstract bool SweepNearest(ksSweepParams args, out ksSweepResult hit);
        public abstract ksQueryHitResults<ksSweepResult> Sweep(ksSweepParams arg);

        [Obsolete("Use an overloaded method instead.")]
        public List<ksSweepResult> Sweep(ksShape shape, ksVector3 origin, ksQuaternion rotation, ksVector3 direction, float distance,
            bool includeOverlaps = false, ksQueryFlags flags = ksQueryFlags.DEFAULT,
            uint groupMask = uint.MaxValue, uint maxResults = 255)
        {
            if (includeOverlaps)
                flags &= ~ksQueryFlags.EXCLUDE_OVERLAPS;
            else
                flags |= ksQueryFlags.EXCLUDE_OVERLAPS;

            return Sweep(new ksSweepParams(shape, origin, rotation, direction, distance, new ksGroupMaskFilter(groupMask))
            {
                Flags = flags
            }).Touches;
        }

        [Obsolete("Use an overloaded method instead.")]
        public List<ksSweepResult> Sweep(ksIEntity entity, ksVector3 direction, float distance,
            bool includeOverlaps = false, ksQueryFlags flags = ksQueryFlags.DEFAULT,
            uint groupMask = uint.MaxValue, uint maxResults = 255)
        {
            if (includeOverlaps)
                flags &= ~ksQueryFlags.EXCLUDE_OVERLAPS;
            else
                flags |= ksQueryFlags.EXCLUDE_OVERLAPS;

            return Sweep(new ksSweepParams(entity, direction, distance, new ksGroupMaskFilter(groupMask))
            {
                Flags = flags
            }).Touches;
        }

        [Obsolete("Use an overloaded method instead.")]
        public List<ksSweepResult> Sweep(ksIEntity entity,
            ksVector3 origin, ksQuaternion rotation, ksVector3 direction, float distance, bool excludeSelf = true,
            bool includeOverlaps = false, ksQueryFlags flags = ksQueryFlags.DEFAULT,
            uint groupMask = uint.MaxValue, uint maxResults = 255)
        {
            if (includeOverlaps)
                flags &= ~ksQueryFlags.EXCLUDE_OVERLAPS;
            else
                flags |= ksQueryFlags.EXCLUDE_OVERLAPS;

            return Sweep(new ksSweepParams(entity, origin, rotation, direction, distance,
                new ksGroupMaskFilter(groupMask), null, excludeSelf, flags)).Touches;
        }

        public abstract bool OverlapAny(ksOverlapParams args);
        public abstract List<ksOverlapResult> Overlap(ksOverlapParams args);

        [Obsolete("Use an overloaded method instead.")]
        public List<ksOverlapResult> Overlap(ksShape shape, ksVector3 origin, ksQuaternion rotation,
            ksQueryFlags flags = ksQueryFlags.DEFAULT,
            uint groupMask = uint.MaxValue, uint maxResults = 255)
        {
            return Overlap(new ksOverlapParams(shape, origin, rotation, new ksGroupMaskFilter(groupMask))
            {
                Flags = flags
            });
        }

        [Obsolete("Use an overloaded method instead.")]
        public List<ksOverlapResult> Overlap(ksIEntity entity, ksVector3 origin, ksQuaternion rotation,
            bool excludeSelf = true, ksQueryFlags flags = ksQueryFlags.DEFAULT,
            uint groupMask = uint.MaxValue, uint maxResults = 255)
        {
            return Overlap(new ksOverlapParams(entity, origin, rotation,
                new ksGroupMaskFilter(groupMask), null, excludeSelf, flags));
        }

        /// <summary>
        /// The entity is also set as ExcludeEntity, and one ksSimulationFilter instance serves as
        /// both Filter and EntityColliderFilter.
        /// </summary>
        public ksSweepSlideParams CreateSimulationQueryParams(ksIEntity entity, bool excludeTouches = true)
        {
            ksSweepSlideParams args = new ksSweepSlideParams();
            args.Entity = entity;
            args.ExcludeEntity = entity;

            ksSimulationFilter filter = new ksSimulationFilter();
            args.Filter = filter;
            args.EntityColliderFilter = filter;

            // EXCLUDE_TOUCHES is added by default; passing false leaves Flags as constructed.
            if (excludeTouches)
                args.Flags |= ksQueryFlags.EXCLUDE_TOUCHES;

            return args;
        }

        /// <summary>
        /// Hits closer than this count as already touching, and the value also pads the separation
        /// check against float error.
        /// </summary>
        const float NEAR_ZERO = 0.0000001f;

        /// <summary>
        /// Lets the caller inspect or rewrite each penetration's direction and distance; returning
        /// false aborts the whole depenetration.
        /// </summary>
        public delegate bool DepenetrateCallback(ksICollider collider, ref ksVector3 direction, ref float distance);

        public bool Depenetrate(ksOverlapParams args, out ksVector3 delta, DepenetrateCallback callback = null, float separationOffset = 0.0001f)
        {
            delta = ksVector3.Zero;

            // Penetration is computed from overlap.QueryCollider, so shape queries are rejected up
            // front.
            if (args.ObjectType == ksQueryObjectTypes.SHAPE)
            {
                ksLog.Warning(this, "Cannot depenetrate a ksShape. Use a collider or entity as " +
                    "the query object instead.");
                return false;
            }

            // A negative offset is clamped to 0.
            separationOffset = Math.Max(0, separationOffset);
            bool result = false;

            // Overlaps are gathered once at the original origin, but each penetration is measured
            // at Origin + delta, so pushes already summed can reduce or remove later ones.
            foreach (var overlap in Overlap(args))
            {
                if (ComputePenetration(overlap.QueryCollider, args.Origin + delta, args.Rotation,
                    overlap.Collider, overlap.Entity.Transform.Position, overlap.Entity.Transform.Rotation,
                    out ksVector3 direction, out float distance))
                {
                    if (callback != null && !callback.Invoke(overlap.Collider, ref direction, ref distance))
                    {
                        // An abort discards any partial push, and the method returns false with a
                        // zero delta.
                        delta = ksVector3.Zero;
                        return false;
                    }

                    // Each positive push adds the separation offset: distance 0.2 with the default
                    // 0.0001 adds direction * 0.2001. Zero or negative distances are skipped.
                    if (distance > 0)
                    {
                        result = true;
                        delta += direction * (distance + separationOffset);
                    }
                }
            }

            return result;
        }

        public abstract bool ComputePenetration(ksICollider collider0, ksVector3 position0, ksQuaternion rotation0,
            ksICollider collider1, ksVector3 position1, ksQuaternion rotation1,
            out ksVector3 direction, out float distance);

        public abstract ksVector3 GetClosestPoint(ksVector3 point, ksICollider collider);

        public abstract ksVector3 GetClosestPoint(ksVector3 point, ksICollider collider,
            ksVector3 position, ksQuaternion rotation);

        public bool SweepAndSlide(ksSweepSlideParams args, out ksVector3 position)
        {
            // The recursive helper overwrites args.Origin and End, so these copies restore the
            // caller's query on both outcomes.
            ksVector3 origin = args.Origin;
            ksVector3 direction = args.Direction;
            float resultDistance = args.Distance;

            // False when Distance is 0 or the first sweep hits nothing; true once any hit was
            // processed.
            if (!SweepAndSlide(args, args.Direction, out position,
                args.MaxIterations, default(ksVector3)))
            {
                args.Origin = origin;
                args.Direction = direction;
                args.Distance = resultDistance;

                return false;
            }

            args.Origin = origin;
            args.Direction = direction;
            args.Distance = resultDistance;
            return true;
        }

        bool SweepAndSlide(ksSweepSlideParams args, ksVector3 originalDirection,
            out ksVector3 position, int iterations, ksVector3 otherContactNormal = default(ksVector3))
        {
            position = args.Origin;

            if (args.Distance == 0)
                return false;

            ksVector3 translation = args.Direction * args.Distance;
            ksSweepResult hit;

            // With no hit the full move is free: position becomes End, and false reports that
            // nothing was touched.
            if (!SweepNearest(args, out hit))
            {
                position = args.End;
                return false;
            }

            bool bHasTranslation = false;
            ksVector3 firstContactNormal = ksVector3.Zero;

            // A hit within NEAR_ZERO counts as touching. The object stays put, and its normal is
            // kept for the crease test in the next iteration.
            if (hit.Distance > NEAR_ZERO)
            {
                // Limits the move to the hit distance along the current direction.
                ksVector3 hitTranslation = translation.Clamped(hit.Distance);

                if (args.SeparationOffset > 0)
                {
                    ksVector3 hitTranslationProj = ksVector3.Project(hitTranslation, hit.Normal);
                    float hitTranslationProjDist = hitTranslationProj.Magnitude();

                    // Scaling the move by 1 - offset/p shrinks its part along the normal from p to
                    // exactly p - offset. For p = 0.5 and offset 0.1 the factor is 0.8, so the
                    // object stops 0.1 short along the normal. If p is not larger than the offset,
                    // the object stays put and the normal is kept as a contact.
                    if (hitTranslationProjDist > args.SeparationOffset + NEAR_ZERO)
                    {
                        float remainingProjDist = 1.0f - (args.SeparationOffset / hitTranslationProjDist);
                        hitTranslation *= remainingProjDist;

                        translation -= hitTranslation;
                        position += hitTranslation;

                        bHasTranslation = true;
                    }
                    else
                    {
                        firstContactNormal = hit.Normal;
                    }
                }
                else
                {
                    translation -= hitTranslation;
                    position += hitTranslation;

                    bHasTranslation = true;
                }
            }
            else
            {
                firstContactNormal = hit.Normal;
            }

            // Stops after this hit when no iterations remain, and the callback then receives
            // ITERATION_LIMIT_REACHED.
            if (iterations <= 1)
            {
                if (args.CollideCallback != null)
                {
                    args.CollideCallback(hit, args, args.Direction,
                        ksSweepSlideParams.CallbackStates.ITERATION_LIMIT_REACHED);
                }

                return true;
            }

            if (args.MaxSlideAngle == 0 || args.MaxTotalSlideAngle == 0)
            {
                if (args.CollideCallback != null)
                {
                    args.CollideCallback(hit, args, args.Direction,
                        ksSweepSlideParams.CallbackStates.ANGLE_LIMIT_REACHED);
                }

                return true;
            }

            // Two stuck contacts in a row whose normals face against each other mean the object is
            // wedged in a crease. The leftover motion is then projected onto the crease line, the
            // cross product of the two normals.
            if (!bHasTranslation && otherContactNormal != ksVector3.Zero && ksVector3.Dot(hit.Normal, otherContactNormal) < 0)
            {
                ksVector3 dir = ksVector3.Cross(hit.Normal, otherContactNormal);
                translation = ksVector3.Project(translation, dir);
            }
            else
            {
                // Otherwise the part pointing into the surface is removed: leftover (1,-1,0)
                // against normal (0,1,0) becomes (1,0,0).
                translation -= ksVector3.Project(translation, hit.Normal);
            }

            ksVector3 prevDir = args.Direction;

            // The next sweep runs from the position reached over the leftover translation.
            args.Origin = position;
            args.End = position + translation;

            // The total limit compares against the direction of the first call and applies only
            // between 0 and 180 degrees. The per-step limit compares against the previous sweep
            // direction and applies only between 0 and 90. A dot product at or below the cosine
            // stops the slide.
            if ((args.MaxTotalSlideAngle > 0 && args.MaxTotalSlideAngle < 180 &&
                ksVector3.Dot(originalDirection, args.Direction) <= args.CosMaxTotalSlideAngle)
                || (args.MaxSlideAngle > 0 && args.MaxSlideAngle < 90 &&
                ksVector3.Dot(prevDir, args.Direction) <= args.CosMaxSlideAngle))
            {
                if (args.CollideCallback != null)
                {
                    args.CollideCallback(hit, args, prevDir,
                        ksSweepSlideParams.CallbackStates.ANGLE_LIMIT_REACHED);
                }

                return true;
            }

            if (args.CollideCallback != null)
            {
                // Returning false on NEW_SWEEP ends sliding at the current position.
                if (!args.CollideCallback(hit, args, prevDir,
                    ksSweepSlideParams.CallbackStates.NEW_SWEEP))
                {
                    return true;
                }
            }

            // firstContactNormal carries this step's stuck contact into the next step's crease
            // test. This call returns true whatever the recursion returns, and position comes from
            // the recursion.
            SweepAndSlide(args, originalDirection, out position, iterations - 1, firstContactNormal);
            return true;
        }
    }
}
