// Stands in for the Steam callback machinery: a registration of a handler for one kind of callback
// (or for the result of one asynchronous call), the Callbacks set that binds registrations, the
// CallResult that binds one until disposed, and the queue that SteamAPI.RunCallbacks (client side) and
// SteamGameServer.RunCallbacks (game server side) deliver.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public abstract class SteamAPI_CallbackDelegate
	{
		private static readonly List<SteamAPI_CallbackDelegate> bound = new List<SteamAPI_CallbackDelegate>();
		private static readonly List<Pending> pending = new List<Pending>();
		private static ulong lastCall;

		protected SteamAPI_CallbackDelegate(bool server, ulong call)
		{
			this.Server = server;
			this.Call = call;
		}

		internal bool Server { get; private set; }

		internal ulong Call { get; private set; }

		internal static ulong NextCall()
		{
			return ++lastCall;
		}

		internal static void Post(object message, bool server, ulong call = 0)
		{
			pending.Add(new Pending { Message = message, Server = server, Call = call });
		}

		internal static void Run(bool server)
		{
			List<Pending> due = pending.FindAll(item => item.Server == server);
			pending.RemoveAll(item => item.Server == server);
			foreach (Pending item in due)
			{
				foreach (SteamAPI_CallbackDelegate registration in bound.ToArray())
				{
					if (registration.Server == server && registration.Call == item.Call && bound.Contains(registration))
					{
						registration.Deliver(item.Message);
					}
				}
			}
		}

		internal void Bind()
		{
			if (!bound.Contains(this))
			{
				bound.Add(this);
			}
		}

		internal void Unbind()
		{
			bound.Remove(this);
		}

		protected abstract void Deliver(object message);

		private struct Pending
		{
			public object Message;
			public bool Server;
			public ulong Call;
		}
	}

	public abstract class SteamAPI_CallbackDelegate<T> : SteamAPI_CallbackDelegate where T : struct
	{
		private readonly Handler handler;

		protected SteamAPI_CallbackDelegate(bool server, ulong call, Handler handler)
			: base(server, call)
		{
			this.handler = handler;
		}

		protected delegate void Handler(ref T message, bool ioFailure);

		protected override void Deliver(object message)
		{
			if (message is T)
			{
				T value = (T)message;
				// ioFailure is always false in this stub, while Steam can report an I/O failure
				// for a call result.
				this.handler(ref value, false);
			}
		}
	}

	public class Callbacks
	{
		private readonly List<SteamAPI_CallbackDelegate> registrations = new List<SteamAPI_CallbackDelegate>();

		public void Bind(SteamAPI_CallbackDelegate registration)
		{
			registration.Bind();
			this.registrations.Add(registration);
		}

		public void UnbindAll()
		{
			foreach (SteamAPI_CallbackDelegate registration in this.registrations)
			{
				registration.Unbind();
			}

			this.registrations.Clear();
		}
	}

	public class CallResult : IDisposable
	{
		private readonly SteamAPI_CallbackDelegate registration;

		public CallResult(SteamAPI_CallbackDelegate registration)
		{
			this.registration = registration;
			this.registration.Bind();
		}

		public void Dispose()
		{
			this.registration.Unbind();
		}
	}
}
