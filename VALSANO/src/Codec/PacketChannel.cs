/*
 * Runs a receive loop over one connection: it reads a six-byte header, then a body whose length
 * comes from the header. It hands the whole frame to the handler registered for the header's code
 * and then starts over. Each frame gets a fresh buffer, and the handler receives it with the read
 * position at 0, so the body starts at offset 6. Send writes a buffer asynchronously and runs the
 * caller's callback when the write ends. Stop only clears the flag that is checked before each
 * header read, so a read already in progress still completes.
 */
namespace Codec
{
	using System;
	using System.Collections.Generic;

	using VALSANO.Reactor;
	using VALSANO.Reactor.Client;

	internal class PacketChannel
	{
		public delegate void SendCallback(ksConnection connection, ksStreamBuffer buffer);

		public delegate void PacketHandler(ksConnection connection, ksStreamBuffer buffer);

		/// <summary>A longer body in a header is refused before the buffer is sized for it.</summary>
		private const uint MAX_BODY_LENGTH = 64 * 1024 * 1024;

		private PropertyHeader header;

		private ksStreamBuffer readBuffer;

		/// <summary>
		/// Holds one handler per code; registering the same code again replaces the earlier
		/// handler.
		/// </summary>
		private Dictionary<PropertyHeader.PropertyCode, PacketHandler> handlers = new Dictionary<PropertyHeader.PropertyCode, PacketHandler>();

		private ksConnection connection;

		private bool running;

		public bool IsRunning => running;

		public ksConnection Connection => connection;

		public PacketChannel(ksConnection connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("Connection cannot be null");
			}
			this.connection = connection;
		}

		public void RegisterHandler(PropertyHeader.PropertyCode code, PacketHandler handler)
		{
			if (handler != null)
			{
				handlers[code] = handler;
			}
		}

		public void UnregisterHandler(PropertyHeader.PropertyCode code)
		{
			handlers.Remove(code);
		}

		/// <summary>
		/// Calling Start while already running does nothing, so a channel never has two read loops.
		/// </summary>
		public void Start()
		{
			if (!running)
			{
				running = true;
				ReadNextHeader();
			}
		}

		public void Stop()
		{
			running = false;
		}

		private void ReadNextHeader()
		{
			if (!running)
			{
				return;
			}
			// A new buffer per frame lets a handler keep the previous one after the loop moves on.
			readBuffer = ksStreamBuffer.Create();
			readBuffer.ResizeBuffer(6);
			if (readBuffer.TryGetSegment(out var segment))
			{
				connection.Read(segment, OnHeaderRead);
			}
		}

		public void Send(ksStreamBuffer buffer, SendCallback callback)
		{
			// An empty buffer is neither written nor counted, and its callback runs at once.
			if (buffer.Count == 0)
			{
				callback?.Invoke(connection, buffer);
				return;
			}
			ksNetCounters.Add(ksNetCounters.CounterType.TX_TOTAL, (ulong)buffer.Count);
			if (connection != null)
			{
				SendContext state = new SendContext(buffer, callback);
				if (buffer.TryGetSegment(out var segment))
				{
					connection.Write(segment, OnWriteComplete, state);
				}
			}
			else
			{
				callback?.Invoke(connection, buffer);
			}
		}

		private void OnHeaderRead(ksConnection source, ksStreamBuffer.Segment segment, System.Net.Sockets.SocketError error, object state)
		{
			if (segment != null)
			{
				segment.Release();
			}
			if (error != 0)
			{
				Stop();
				return;
			}
			readBuffer.Offset = 0;
			header = readBuffer.Read<PropertyHeader>();
			// A zero body length skips the second read and dispatches the header alone.
			if (header.Sequence == 0)
			{
				OnBodyRead(source, null, error, state);
				return;
			}
			if (header.Sequence > MAX_BODY_LENGTH)
			{
				Stop();
				connection.Disconnect(true);
				return;
			}
			// The buffer grows to header plus body, and the body segment starts at 6, which keeps
			// the header in front. For example, a body length of 10 gives a 16-byte buffer with
			// the body in bytes 6 to 15.
			readBuffer.ResizeBuffer((int)(header.Sequence + 6));
			if (readBuffer.TryGetSegment(out var bodySegment, 6))
			{
				connection.Read(bodySegment, OnBodyRead);
			}
		}

		private void OnBodyRead(ksConnection source, ksStreamBuffer.Segment segment, System.Net.Sockets.SocketError error, object state)
		{
			if (segment != null)
			{
				segment.Release();
			}
			if (error != 0)
			{
				Stop();
				return;
			}
			readBuffer.Offset = 0;
			ksNetCounters.Add(ksNetCounters.CounterType.RX_TOTAL, (ulong)readBuffer.Count);
			// When a handler exists it takes over the buffer; otherwise the buffer is released
			// here.
			PacketHandler handler = null;
			if (handlers.TryGetValue(header.Code, out handler))
			{
				handler(connection, readBuffer);
			}
			else
			{
				ksLog.Warning(this, "Missing packet handler for " + header.Code);
				readBuffer.Release();
			}
			ReadNextHeader();
		}

		/// <summary>
		/// A failed write stops the receive loop but still runs the callback, which gets the buffer
		/// that was passed to Send.
		/// </summary>
		private void OnWriteComplete(ksConnection source, ksStreamBuffer.Segment segment, System.Net.Sockets.SocketError error, object state)
		{
			if (segment != null)
			{
				segment.Release();
			}
			if (error != 0)
			{
				ksLog.Warning(this, "Packet write failed: " + error);
				Stop();
			}
			if (state is SendContext context && context.Callback != null)
			{
				context.Callback(connection, context.Buffer);
			}
		}

		private class SendContext
		{
			public ksStreamBuffer Buffer;

			public SendCallback Callback;

			public SendContext(ksStreamBuffer buffer, SendCallback callback)
			{
				Buffer = buffer;
				Callback = callback;
			}
		}
	}
}
