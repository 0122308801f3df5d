/*
 * Predicts a controlled entity's motion on the client from local input, without using server
 * state. Initialize keeps the room's clock and the entity. ClientUpdate stores the transform state
 * to drive and refreshes the given properties from the entity. InputUpdate then runs the
 * controller and rigid body motion on that stored transform. Detached clears all three references,
 * so InputUpdate skips the motion step until ClientUpdate supplies a transform again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VALSANO.Reactor.Client
{
    public class ksClientInputPredictor : ksIPredictor
    {
        ksClientTime m_time;
        ksBaseEntity m_entity;
        ksTransformState m_transform;
        /// <summary>
        /// One set of sweep-slide parameters is created once and reused for every motion step.
        /// </summary>
        ksSweepSlideParams m_slideParams = new ksSweepSlideParams();

        public bool RequiresController
        {
            get { return true; }
        }

        [System.ObsoleteAttribute("Use the constructor instead.")]
        public static ksClientInputPredictor Create()
        {
            return new ksClientInputPredictor();
        }

        public bool Initialize(ksBaseRoom room, ksBaseEntity entity, ksBasePlayer player)
        {
            m_time = room.Time;
            m_entity = entity;
            return true;
        }

        public void Enabled()
        {

        }

        public void Disabled()
        {

        }

        public void Detached()
        {
            m_time = null;
            m_entity = null;
            m_transform = null;
        }

        public bool IsPredictedProperty(uint propertyId)
        {
            // Returns true for every id, so every property counts as predicted.
            return true;
        }

        public bool ServerUpdate(ksReadOnlyTransformState state, Dictionary<uint, ksMultiType> properties, bool teleport, bool idle)
        {
            return false;
        }

        public bool ClientUpdate(ksTransformState state, Dictionary<uint, ksMultiType> properties)
        {
            m_transform = state;

            if (properties != null)
            {
                // The keys are copied to an array first so the dictionary can be written while
                // looping over them.
                foreach (var name in properties.Keys.ToArray())
                {
                    properties[name] = m_entity.Properties[name];
                }
            }
            return true;
        }

        public void InputUpdate(ksInput input)
        {
            // Motion is skipped when no unscaled time has passed, or when no transform is stored,
            // as before the first ClientUpdate or after Detached.
            if (m_time.UnscaledDelta > 0 && m_transform != null)
            {
                // The controller step gets the unscaled delta together with the time scale, while
                // the motion step takes the already scaled Delta.
                ksPredictorUtils.UpdateController(m_entity, m_transform, m_time.UnscaledDelta, m_time.TimeScale, null);
                ksPredictorUtils.ApplyRigidBodyMotion(m_entity, m_transform, m_time.Delta, m_slideParams);
            }

            // Input is cleaned up on every call, even when motion was skipped.
            input.CleanUp();
        }
    }
}
