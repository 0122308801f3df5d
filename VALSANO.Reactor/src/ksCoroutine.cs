/*
 * Coroutines driven by an explicit update call instead of an engine. Each update steps every
 * running coroutine once. A coroutine that yields another IEnumerator runs it to its end before it
 * resumes; any other yielded value (null, a web request) waits for the next update.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	public class ksCoroutine
	{
		internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();

		internal ksCoroutine(IEnumerator routine) { Routines.Push(routine); }

		public bool IsComplete { get { return Routines.Count == 0; } }
	}

	public class ksCoroutineManager
	{
		private readonly List<ksCoroutine> m_coroutines = new List<ksCoroutine>();
		private float m_delta;
		private float m_realDelta;

		public ksCoroutine Start(IEnumerator routine)
		{
			ksCoroutine coroutine = new ksCoroutine(routine);
			lock (m_coroutines)
				m_coroutines.Add(coroutine);
			return coroutine;
		}

		/// <summary>
		/// Waits for the given seconds of scaled time, or of real time when scaled is false.
		/// </summary>
		public IEnumerator Sleep(float seconds, bool scaled = true)
		{
			while (seconds > 0f)
			{
				yield return null;
				seconds -= scaled ? m_delta : m_realDelta;
			}
		}

		public void UpdateCoroutines(float deltaTime, float realDeltaTime)
		{
			m_delta = deltaTime;
			m_realDelta = realDeltaTime;
			ksCoroutine[] coroutines;
			lock (m_coroutines)
				coroutines = m_coroutines.ToArray();
			foreach (ksCoroutine coroutine in coroutines)
			{
				Step(coroutine);
				if (coroutine.IsComplete)
				{
					lock (m_coroutines)
						m_coroutines.Remove(coroutine);
				}
			}
		}

		private void Step(ksCoroutine coroutine)
		{
			Stack<IEnumerator> routines = coroutine.Routines;
			while (routines.Count > 0)
			{
				IEnumerator routine = routines.Peek();
				bool running;
				try
				{
					running = routine.MoveNext();
				}
				catch (Exception e)
				{
					ksExceptionHandler.Handle("Exception caught running a coroutine.", e);
					routines.Clear();
					return;
				}
				if (!running)
				{
					routines.Pop();
					continue;
				}
				IEnumerator nested = routine.Current as IEnumerator;
				if (nested == null)
					return;
				routines.Push(nested);
			}
		}
	}
}
