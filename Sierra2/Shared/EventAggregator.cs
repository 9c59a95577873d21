using System;
using System.Collections.Generic;
using System.Linq;
using Sierra2.Shared.UI;

namespace Sierra2.Shared
{
	/// <summary>
	/// Delivers each published message to every subscriber that implements IHandle for its type.
	/// Inside SuppressEvents messages are held back and delivered when the outermost action ends.
	/// </summary>
	public class EventAggregator
	{
		private static readonly object locker = new object();
		private static readonly List<Action> held = new List<Action>();
		private static int suppressing = 0;

		private readonly List<object> subscribers = new List<object>();

		public void Subscribe(object subscriber)
		{
			lock (locker)
			{
				subscribers.Add(subscriber);
			}
		}

		public void Publish<T>(T message)
		{
			List<object> targets;
			lock (locker)
			{
				if (suppressing > 0)
				{
					held.Add(() => Publish(message));
					return;
				}
				targets = subscribers.ToList();
			}
			foreach (IHandle<T> handler in targets.OfType<IHandle<T>>())
			{
				handler.Handle(message);
			}
		}

		public static void SuppressEvents(Action action)
		{
			lock (locker)
			{
				suppressing++;
			}
			try
			{
				action();
			}
			finally
			{
				List<Action> release = new List<Action>();
				lock (locker)
				{
					if (--suppressing == 0)
					{
						release.AddRange(held);
						held.Clear();
					}
				}
				release.ForEach(a => a());
			}
		}
	}
}
