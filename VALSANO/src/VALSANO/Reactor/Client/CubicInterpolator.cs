/*
 * Produces a cubic offset curve that reaches a target offset after a given duration with zero
 * velocity there. The velocity at the last sampled time is carried into each new curve, so
 * successive targets join smoothly. The generic type gets its arithmetic from an IMath
 * implementation, which FloatMath, Vector2Math and Vector3Math supply for floats and the two
 * vector types. Call Init to start a curve, Interpolate with elapsed time, and Finish to drop the
 * carried velocity.
 */
namespace VALSANO.Reactor.Client
{
    internal class CubicInterpolator<T>
    {
        public CubicInterpolator(IMath<T> math)
        {
            m_math = math;
			m_initialVelocity = math.Zero;
        }

        public void Init(T target, float duration)
        {
            // With zero duration every coefficient is cleared and m_time is left as it was, so
            // Interpolate returns zero for any t.
            if (duration == 0)
            {
                // cannot start an interpolation with 0 duration
                m_initialAcceleration = m_math.Zero;
                m_deltaAcceleration = m_math.Zero;
                m_initialVelocity = m_math.Zero;
                return;
            }

            // m_time is negative only before the first Init or after Finish. Otherwise the
            // velocity at the last Interpolate time, v0 + a0·t + j·t²/2, becomes the new start
            // velocity.
            if(m_time >= 0)
            {
                // still interpolating from previous cubic.
                //calculate the amount of movement and velocity.
                //final velocity = velocity + acceleration * time
                T initialVelocityPortion	= m_math.Multiply(m_initialAcceleration, m_time);
                T initialAccelerationPortion= m_math.Multiply(m_deltaAcceleration, 0.5f * m_time * m_time);
                T accelerationPortion       = m_math.Add(initialVelocityPortion, initialAccelerationPortion);

                m_initialVelocity           = m_math.Add(m_initialVelocity, accelerationPortion);
            }

            m_time = 0;

            float time1 = duration;
            float time2 = time1 * time1;
            float time3 = time2 * time1;

            // Coefficients make the offset at duration equal target and the velocity there zero.
            // Example: v0 0, target 1, duration 1 gives j -12 and a0 6, so Interpolate(0.5) is
            // 0.75 - 0.25 = 0.5 and Interpolate(1) is 3 - 2 = 1.
            T aTemp = m_math.Multiply(m_initialVelocity, 6.0f / time2);
            T bTemp = m_math.Multiply(target, -12.0f / time3);
            m_deltaAcceleration = m_math.Add(aTemp, bTemp);

            aTemp = m_math.Multiply(m_initialVelocity, -1.0f / time1);
            bTemp = m_math.Multiply(m_deltaAcceleration, -time1 * 0.5f);
            m_initialAcceleration = m_math.Add(aTemp, bTemp);
        }

		/// <summary>
		/// Has no constant term, so t 0 returns zero; t is also recorded for the next Init.
		/// </summary>
		public T Interpolate(float t)
		{
			m_time = t;
            float time1 = t;
            float time2 = time1 * time1;
            float time3 = time2 * time1;

            T velocity = m_math.Multiply(m_initialVelocity, t);
            T acceleration = m_math.Multiply(m_initialAcceleration, 0.5f * time2);
            T snap = m_math.Multiply(m_deltaAcceleration, time3 / 6.0f);

            T a = m_math.Add(velocity, acceleration);

            T result = m_math.Add(snap, a);

            return result;
		}
        public void Finish()
        {
            m_time = -1.0f;

            // make sure next time we call Init we don't take any previous values into account
            m_initialVelocity = m_math.Zero;
        }

		T		m_initialAcceleration;
        T		m_deltaAcceleration;
		T		m_initialVelocity;
        IMath<T> m_math;

        float m_time = -1.0f;
    }

    internal class FloatMath : IMath<float>
    {
        public float Zero { get { return 0; } }
        public float Add(float lhs, float rhs) { return (lhs + rhs); }
        public float Subtract(float lhs, float rhs) { return lhs - rhs; }
        public float Multiply(float value, float scalar) { return value*scalar; }
    }

	internal class Vector2Math : IMath<ksVector2>
	{
		public ksVector2 Zero { get { return ksVector2.Zero; } }
		public ksVector2 Add(ksVector2 lhs, ksVector2 rhs) { return lhs + rhs; }
		public ksVector2 Subtract(ksVector2 lhs, ksVector2 rhs) { return lhs - rhs; }
		public ksVector2 Multiply(ksVector2 value, float scalar) { return value * scalar; }
    }

	internal class Vector3Math : IMath<ksVector3>
	{
		public ksVector3 Zero { get { return ksVector3.Zero; } }
		public ksVector3 Add(ksVector3 lhs, ksVector3 rhs) { return lhs + rhs; }
		public ksVector3 Subtract(ksVector3 lhs, ksVector3 rhs) { return lhs - rhs; }
		public ksVector3 Multiply(ksVector3 value, float scalar) { return value * scalar; }
    }
}
